/*
 * Runs an in-game coroutine test that builds luggage fixtures in front of the camera for five
 * chest kinds, drives their state through ChestReplacement and asserts on the resulting
 * AudioSource playback, gain and mixer routing. Start launches it once, Observe steps the test and
 * turns any thrown assertion into a FAIL string, and Probe reports whatever string was last
 * stored. Run temporarily overrides FortniteAudio.MixVolume and ChestReplacement.Volume and
 * restores both in its finally block. A second phase disables and re-enables an Ancient fixture
 * mid-opening to check that its scheduled reward voice never resumes. Helper methods measure peak
 * 50 ms RMS in dBFS for the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace PeakFortnite.Runtime
{
    // In-game validation for every native luggage kind and disable/re-enable.
    internal static class ChestAudioValidation
    {
        /// <summary>
        /// Null before any run, "PENDING" while Run is in progress, then the PASS report or a FAIL
        /// message.
        /// </summary>
        static string _result;

        /// <summary>
        /// LabAudioSilence.Validate runs before the pending check, so it is called even when a run
        /// is already in progress. Setting "PENDING" before starting the coroutine makes a second
        /// Start throw instead of running two tests over the shared volume settings.
        /// </summary>
        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            if (_result == "PENDING")
                throw new InvalidOperationException("Chest audio test is already running");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run()));
            return "STARTED muted chest playback test";
        }

        /// <summary>
        /// Callers poll this after Start; it returns "PENDING" until Observe or Run writes a final
        /// result.
        /// </summary>
        internal static string Probe()
        {
            return _result ?? "FAIL chest audio test was not started";
        }

        /// <summary>
        /// Steps the inner enumerator by hand because C# does not allow yield return inside a try
        /// block that has a catch clause. An exception from MoveNext becomes the FAIL result and
        /// ends the loop, while yielded values such as null or WaitForSecondsRealtime pass straight
        /// through to Unity. Disposing the inner iterator runs any of its pending finally blocks if
        /// Observe ends before Run completes.
        /// </summary>
        static IEnumerator Observe(IEnumerator test)
        {
            try
            {
                while (true)
                {
                    try { if (!test.MoveNext()) break; }
                    catch (Exception e) { _result = "FAIL chest audio: " + e.Message; break; }
                    yield return test.Current;
                }
            }
            finally { (test as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Each assertion throws on failure, which Observe catches; passing assertions increment
        /// checks, and that count goes into the PASS message.
        /// </summary>
        static IEnumerator Run()
        {
            int checks = 0;
            void Assert(bool pass, string note)
            {
                if (!pass) throw new InvalidOperationException(note);
                checks++;
            }
            // AccessTools.Field finds the field whatever its access, so the test can write the
            // luggage state directly before each ChestReplacement.StateChanged call.
            FieldInfo stateField = AccessTools.Field(typeof(Luggage), "state");
            Transform camera = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main?.transform;
            Assert(camera != null, "native camera is unavailable");
            // Every ambient and opening voice must output to this exact group for the routing
            // assertions to pass.
            AudioMixerGroup mixer = SFX_Player.instance?.defaultMixerGroup;
            Assert(mixer != null, "native SFX mixer is unavailable");
            // Both values are restored in the outer finally, including when an assertion throws
            // partway through.
            float originalRouteVolume = FortniteAudio.MixVolume;
            float originalRewardMix = ChestReplacement.Volume;
            // Stays null unless an original-chest kind gets through its offset check; Ancient runs
            // last of the three, so its offset is the one reported.
            float? rewardOffset = null;
            // Measured before the mix overrides, from clips at their authored gain.
            List<string> referenceLevels = NativeReferenceLevels();
            List<string> measuredLevels = new List<string>();
            try
            {
            // Fixed values make expected gains computable: a loop settles at its definition volume
            // × 0.35 × distance gain × 0.25.
            FortniteAudio.MixVolume = 0.35f;
            ChestReplacement.Volume = 0.25f;
            string[] kinds = { "Gold", "Blue", "Ancient", "Llama", "Supply" };
            for (int j = 0; j < kinds.Length; j++)
            {
                string kind = kinds[j];
                LabAudioSilence.Validate();
                GameObject fixture = new GameObject("Private " + kind + " audio fixture");
                try
                {
                    Luggage luggage = PrepareFixture(fixture, kind, camera);
                    ChestPresentation p = fixture.GetComponent<ChestPresentation>();
                    Assert(p != null && p.Kind == kind, kind + " attaches to native luggage");
                    ChestSourceDefinition def = ChestReplacement.Definition(kind);
                    if (def.ProximityLoop != null)
                    {
                        AudioSource loop = p.Loop;
                        string[] loopClips = def.ProximityLoop.Clips
                            ?? new[] { def.ProximityLoop.Clip };
                        Assert(loop != null && loop.loop
                            && loopClips.Any(n => string.Equals(n, loop.clip?.name,
                                StringComparison.OrdinalIgnoreCase)),
                            kind + " binds an original loop");
                        // One 2-second real-time budget covers both loop waits in this kind's
                        // check, so the second wait only gets whatever time the first left.
                        double loopDeadline = Time.realtimeSinceStartupAsDouble + 2;
                        while ((loop.timeSamples == 0 || loop.volume <= 0f)
                            && Time.realtimeSinceStartupAsDouble < loopDeadline)
                            yield return null;
                        Assert(loop.isPlaying && loop.timeSamples > 0 && loop.volume > 0f
                            && loop.outputAudioMixerGroup == mixer,
                            kind + " ambient PCM advances through the native SFX route");
                        // Two frames give the presentation time to recompute distance gain before
                        // the exact-zero check.
                        fixture.transform.position = camera.position + camera.forward * 20f;
                        yield return null;
                        yield return null;
                        Assert(loop.volume == 0f,
                            kind + " falls silent beyond source range");
                        // Back to 0.4 units, the same placement PrepareFixture uses.
                        fixture.transform.position = camera.position + camera.forward * 0.4f;
                        yield return null;
                        yield return null;
                        Assert(loop.volume > 0f, kind + " restores near-range gain");
                        float loopTarget = def.ProximityLoop.Volume * 0.35f
                            * ChestReplacement.DistanceGain(def.ProximityLoop,
                                Vector3.Distance(camera.position, loop.transform.position));
                        // Example: a definition volume of 0.8 and a distance gain of 1 give
                        // loopTarget 0.28 and an expected volume of 0.07, which must be matched
                        // within 0.002.
                        float expectedLoopVolume = loopTarget * 0.25f;
                        while (loop.volume < expectedLoopVolume * 0.99f
                            && Time.realtimeSinceStartupAsDouble < loopDeadline)
                            yield return null;
                        Assert(Mathf.Abs(loop.volume - expectedLoopVolume) < 0.002f,
                            kind + " proximity loop settles at one quarter of its previous gain");
                        RecordLevel(measuredLevels, kind + " loop", new[] { loop });
                    }
                    else Assert(p.Loop == null, kind + " has no bound proximity loop");

                    // A transition reported with false must not start opening audio; the state is
                    // then reset to Default and reported again with true, which must start it.
                    stateField.SetValue(luggage, Luggage.LuggageState.Opening);
                    ChestReplacement.StateChanged(luggage, false);
                    Assert(!p.OpeningActive && p.OpeningStarts == 0, kind + " synchronized state is silent");
                    stateField.SetValue(luggage, Luggage.LuggageState.Default);
                    ChestReplacement.StateChanged(luggage, false);
                    stateField.SetValue(luggage, Luggage.LuggageState.Opening);
                    ChestReplacement.StateChanged(luggage, true);
                    Assert(!p.GlowActive && (p.Loop == null
                        || (!p.Loop.isPlaying && p.Loop.volume == 0f)),
                        kind + " stops glow and proximity audio in the opening call");
                    // A second true call in the Opening state must keep the same playback object
                    // and leave the start count at 1.
                    FortniteCuePlayer.CuePlayback opening = p.OpeningPlayback;
                    AudioSource[] sources = FortniteCuePlayer.PlaybackSources(opening);
                    ChestReplacement.StateChanged(luggage, true);
                    Assert(p.OpeningPlayback == opening && p.OpeningStarts == 1, kind + " opening is idempotent");
                    string[] names = sources.Select(s => s.clip.name).ToArray();
                    // Gold, Blue and Ancient share the treasure-chest cues checked below.
                    bool originalChest = kind == "Gold" || kind == "Blue" || kind == "Ancient";
                    if (originalChest)
                    {
                        if (kind == "Ancient")
                            Assert(def.OpeningAction == "ChestOpenGold",
                                "Ancient uses the inherited Treasure Chest completion cue");
                        Assert(FortniteCuePlayer.ValidateChestOpening(def.OpeningAction) == 4,
                            kind + " retains all reward choices and original delays");
                        // Exactly two voices are expected: the latch plus one reward variant
                        // matched by prefix.
                        Assert(names.Length == 2
                            && names.Contains("treasure_chest_open_latch_01")
                            && names.Any(n => n.StartsWith("treasure_chest_sweet_shorter_")),
                            kind + " plays the original latch and reward");
                    }
                    else if (kind == "Supply")
                        Assert(names.OrderBy(n => n).SequenceEqual(new[] {
                            "sfx_supplydrop_open", "wood_close_impact_08" }), kind + " plays both original layers");
                    else
                        Assert(names.SequenceEqual(new[] { "SupplyDrop_Llama_Interact_Open" }), kind + " plays its original open wave");
                    // Null sources are skipped while waiting but fail the All check that follows.
                    double playingDeadline = Time.realtimeSinceStartupAsDouble + 2;
                    while (sources.Any(s => s != null && s.timeSamples == 0)
                        && Time.realtimeSinceStartupAsDouble < playingDeadline)
                        yield return null;
                    Assert(sources.All(s => s != null && s.isPlaying && s.timeSamples > 0
                        && s.outputAudioMixerGroup == mixer && s.volume > 0),
                        kind + " opening PCM advances with nonzero gain through the native SFX route");
                    RecordLevel(measuredLevels, kind + " open", sources);
                    if (originalChest)
                    {
                        AudioSource latch = sources.Single(s => s.clip.name
                            == "treasure_chest_open_latch_01");
                        Assert(latch.volume > 0.14f && latch.volume <= 0.1641625f,
                            kind + " latch uses the quarter-gain chest mix at close range");
                        // Latch position minus reward position in seconds; the assertion accepts
                        // 0.015 to 0.085 s. Example: a latch at 0.10 s and a reward at 0.05 s give
                        // 0.05, which passes.
                        float offset = PlaybackSeconds(latch)
                            - PlaybackSeconds(sources.Single(s => s.clip.name.StartsWith(
                                "treasure_chest_sweet_shorter_")));
                        Assert(Mathf.Abs(offset - 0.05f) <= 0.035f,
                            kind + " reward DSP offset differs: " + offset.ToString("F3"));
                        rewardOffset = offset;
                    }

                    // Release must stop every opening voice; a source that has become null also
                    // counts as stopped.
                    p.Dispose();
                    Assert(!opening.Active && sources.All(s => s == null || !s.isPlaying), kind + " release stops all opening voices");
                    // Locals in an iterator are fields of its state machine, so clearing them
                    // drops references to this fixture's objects across later yields.
                    luggage = null; p = null; def = null; opening = null; sources = null;
                }
                finally { fixture.SetActive(false); UnityEngine.Object.Destroy(fixture); }
                yield return null;
            }
            const string interruptedKind = "Ancient";
            // Second phase: the fixture is disabled while the Ancient latch plays and its reward
            // is still scheduled.
            GameObject interruptedFixture = new GameObject("Private interrupted " + interruptedKind + " chest audio fixture");
            try
            {
                Luggage luggage = PrepareFixture(interruptedFixture, interruptedKind, camera);
                ChestPresentation p = interruptedFixture.GetComponent<ChestPresentation>();
                Assert(p != null && p.Kind == interruptedKind,
                    "Interrupted fixture attaches the Underworld chest");
                stateField.SetValue(luggage, Luggage.LuggageState.Opening);
                ChestReplacement.StateChanged(luggage, true);
                FortniteCuePlayer.CuePlayback interrupted = p.OpeningPlayback;
                Assert(interrupted != null && interrupted.Active
                    && p.OpeningStarts == 1, "Ancient starts a tracked opening");
                AudioSource[] sources = FortniteCuePlayer.PlaybackSources(interrupted);
                AudioSource latchSource = sources.Single(s => s.clip.name
                    == "treasure_chest_open_latch_01");
                AudioSource rewardSource = sources.Single(s => s.clip.name.StartsWith(
                    "treasure_chest_sweet_shorter_", StringComparison.Ordinal));
                // Precondition: right after opening, the latch is audible and the reward has
                // played zero samples.
                Assert(latchSource.isPlaying && rewardSource.timeSamples == 0,
                    "Ancient disable starts with the latch playing and the reward still scheduled");
                // The voice state is sampled immediately after disabling, before any frame passes.
                interruptedFixture.SetActive(false);
                bool latchWasPlaying = latchSource != null && latchSource.isPlaying;
                int voicesAtDisable = FortniteCuePlayer.PlaybackSources(interrupted).Length;
                bool rewardStartedBeforeDisable = rewardSource != null && rewardSource.timeSamples > 0;
                // Sample after the first scheduled reward DSP time and after several
                // mute frames. Re-enable must not restart PlayScheduled.
                double deadlineDsp = AudioSettings.dspTime + 0.1;
                // Real-time cap so a stalled DSP clock cannot hang the test; the reward flag is
                // re-sampled every frame so a briefly started reward is still caught.
                double deadlineTime = Time.realtimeSinceStartupAsDouble + 2;
                while (AudioSettings.dspTime < deadlineDsp
                    && Time.realtimeSinceStartupAsDouble < deadlineTime)
                {
                    yield return null;
                    rewardStartedBeforeDisable |= rewardSource != null && rewardSource.timeSamples > 0;
                }
                // Fails if the 2-second real-time cap ran out before the DSP clock passed the
                // target.
                Assert(AudioSettings.dspTime >= deadlineDsp,
                    "Ancient disable observation passes the reward DSP time");
                Assert(!latchWasPlaying && !rewardStartedBeforeDisable
                    && voicesAtDisable == 0 && !interrupted.Active
                    && (rewardSource == null || !rewardSource.isPlaying),
                    "Ancient opening survived disable (latch playing=" + latchWasPlaying
                    + ", reward advanced=" + rewardStartedBeforeDisable
                    + ", tracked voices=" + voicesAtDisable + ")");
                // Re-enabling must keep the luggage open without starting a second opening.
                interruptedFixture.SetActive(true);
                Assert(p.isActiveAndEnabled && luggage.IsOpen
                    && p.OpeningStarts == 1 && !p.OpeningActive,
                    "Ancient re-enables in its open state without replaying the opening");
                // Waits 0.1 s of real time so any restarted voice would have time to appear before
                // the final check.
                yield return new WaitForSecondsRealtime(0.1f);
                Assert(p.OpeningStarts == 1 && !p.OpeningActive
                    && FortniteCuePlayer.PlaybackSources(interrupted).Length == 0,
                    "Ancient opening stays silent after re-enable");
                luggage = null; p = null; interrupted = null;
                sources = null; latchSource = null; rewardSource = null;
            }
            finally { interruptedFixture.SetActive(false); UnityEngine.Object.Destroy(interruptedFixture); }

            LabAudioSilence.Validate();
            // A null rewardOffset formats as an empty value here.
            _result = string.Format("PASS native chest audio: {0} checks across five variants. " +
                "Ambient and opening PCM advanced through PEAK SFX. " +
                "Last reward DSP offset {1:F3}s. Open cutoffs, duplicate suppression, release, " +
                "and Underworld disable/re-enable verified.",
                checks, rewardOffset);
            // Layer levels are summed per source, so a multi-layer open reports an upper bound
            // rather than a true mix level.
            _result += "\nGain-adjusted peak 50 ms RMS, before spatialization and mixer (dBFS; multi-layer open is an upper bound): " + string.Join(", ", measuredLevels);
            _result += "\nNative reference, maximum clip level at authored gain (dBFS): " +
                (referenceLevels.Count > 0 ? string.Join(", ", referenceLevels)
                    : "no readable loaded gameplay SFX clips");
            }
            finally
            {
                FortniteAudio.MixVolume = originalRouteVolume;
                ChestReplacement.Volume = originalRewardMix;
            }
        }

        /// <summary>
        /// Components are added while the root is inactive, so their Awake and OnEnable wait for
        /// SetActive(true), when the PhotonView, Animator and child MeshRenderer already exist. The
        /// tag, the LuggageCursed type and the display name are the only per-kind differences in
        /// the fixture, and the test then asserts that the attached ChestPresentation reports the
        /// expected kind. The final StateChanged call with false runs before the test inspects the
        /// fixture.
        /// </summary>
        static Luggage PrepareFixture(GameObject root, string kind, Transform camera)
        {
            root.SetActive(false);
            root.transform.position = camera.position + camera.forward * 0.4f;
            if (kind == "Llama") root.tag = "ClownLuggage";
            root.AddComponent<PhotonView>();
            root.AddComponent<Animator>();
            GameObject rendererChild = new GameObject("Native luggage renderer");
            rendererChild.transform.SetParent(root.transform, false);
            rendererChild.AddComponent<MeshRenderer>();
            Luggage luggage = kind == "Ancient" ? root.AddComponent<LuggageCursed>()
                : root.AddComponent<Luggage>();
            luggage.displayName = kind == "Blue" ? "Big Luggage"
                : kind == "Supply" ? "Explorer's Luggage" : "Luggage";
            root.SetActive(true);
            ChestReplacement.StateChanged(luggage, false);
            return luggage;
        }

        // Measure the real loaded PEAK clips at their authored gain.
        static List<string> NativeReferenceLevels()
        {
            // Effects are visited in name order so the report is stable between runs.
            List<string> result = new List<string>();
            foreach (SFX_Instance effect in Resources.FindObjectsOfTypeAll<SFX_Instance>()
                .OrderBy(effect => effect.name))
            {
                string effectName = effect.name.ToLowerInvariant();
                // Only effect names containing one of these substrings are measured.
                if (!(effectName.Contains("luggage") || effectName.Contains("footstep")
                    || effectName.Contains("pickup") || effectName.Contains("land")
                    || effectName.Contains("zipper") || effectName.Contains("interact")))
                    continue;
                if (effect.settings == null || effect.clips == null) continue;
                // DefaultIfEmpty keeps Max from throwing on an empty clip array; unreadable clips
                // score 0 from PeakRms and are skipped below.
                float maxGained = effect.clips.Select(PeakRms).DefaultIfEmpty(0f)
                    .Max() * effect.settings.volume;
                if (maxGained <= 0f) continue;
                result.Add(effect.name + " " + Decibels(maxGained).ToString("F1"));
                // The report lists at most eight reference effects.
                if (result.Count == 8) break;
            }
            return result;
        }

        static void RecordLevel(List<string> levels, string label, AudioSource[] sources)
        {
            // Each source's level is its clip's peak RMS times its current volume; nonpositive
            // totals are skipped because Log10 of 0 is negative infinity.
            float gained = sources.Sum(source => PeakRms(source.clip) * source.volume);
            if (gained > 0f) levels.Add(label + " " + Decibels(gained).ToString("F1"));
        }

        static float Decibels(float level)
        {
            // Amplitude ratio to dBFS; for example, 0.5 gives about -6.0 and 0.1 gives -20.0.
            return 20f * Mathf.Log10(level);
        }

        // Maximum 50 ms mono-summed RMS of an already-decoded source reference.
        static float PeakRms(AudioClip clip)
        {
            // GetData needs decoded sample data, so only loaded DecompressOnLoad clips are
            // measured; any other clip scores 0.
            if (clip == null || clip.loadState != AudioDataLoadState.Loaded
                || clip.loadType != AudioClipLoadType.DecompressOnLoad) return 0f;
            // Analysis is capped at the first four seconds of frames.
            int frames = Mathf.Min(clip.samples, clip.frequency * 4);
            if (frames <= 0 || clip.channels <= 0) return 0f;
            float[] data = new float[frames * clip.channels];
            if (!clip.GetData(data, 0)) return 0f;
            // The window covers 50 ms of interleaved samples, so all channels share one mean
            // square; at 48000 Hz stereo it is 2400 frames × 2 = 4800 samples.
            int window = Mathf.Max(1, clip.frequency / 20) * clip.channels;
            double peak = 0;
            for (int start = 0; start < data.Length; start += window)
            {
                int end = Mathf.Min(data.Length, start + window);
                double sum = 0;
                for (int i = start; i < end; i++) sum += data[i] * data[i];
                // A shorter final window is averaged over its own length.
                peak = Math.Max(peak, sum / (end - start));
            }
            return (float)Math.Sqrt(peak);
        }

        /// <summary>
        /// Converts the sample position to seconds; for example, 22050 samples at 44100 Hz and
        /// pitch 1 give 0.5 s.
        /// </summary>
        internal static float PlaybackSeconds(AudioSource s) { return s.timeSamples / ((float)s.clip.frequency * s.pitch); }
    }
}
