/*
 * Runs a batch-mode, offline lab sequence that drives a Rocketpack through its lit fuse, worn
 * flight, ground flight, an interrupted fuse, a zero-mix stock fallback and a ground-to-worn
 * transfer, and ends with one PASS or FAIL string. Start checks the lab conditions and launches
 * Run inside Observe, which turns any thrown exception into the FAIL result; Probe returns that
 * result. Run patches RocketFX.RocketFire, RocketFX.RocketLight and the cue runner's Add with
 * Harmony, so the Before/After hooks can time native calls, count cached waves and record
 * scheduled charge delays in static fields. Run then calls the CheckGround, CheckAbortedFuse and
 * CheckTransfer sub-sequences in a fixed order. Every assertion goes through Check, so the first
 * failed condition ends the run, and Run's finally block unpatches and restores the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace PeakFortnite.Runtime {
    /// <summary>
    /// All state is static and shared between the hooks and the coroutine, so only one run may use
    /// it at a time; Start enforces this with the PENDING marker.
    /// </summary>
    internal static class LabRocketpackCheck {
        private const string Resource = "0_Items/Rocketpack";
        private const string LaunchCue = "RocketpackLaunch";
        private const string FlightCue = "RocketpackFlight";
        private const string WindCue = "RocketpackFlightWind";
        /// <summary>
        /// Harmony id used both to create the patcher and to unpatch exactly these patches in Run's
        /// finally block.
        /// </summary>
        private const string FireObserver = "peakfortnite.lab.rocketpack-fire";
        /// <summary>
        /// Null means never started, "PENDING" means Run is in progress, and otherwise it holds the
        /// final PASS or FAIL text.
        /// </summary>
        private static string _result;
        /// <summary>
        /// Distinct wave names for the launch, flight and wind cues; filled at the start of Run and
        /// set back to null in its finally block.
        /// </summary>
        private static string[] _rocketWaves;
        /// <summary>
        /// Distinct wave names for the fuse charge action; BeforeLight counts how many of them are
        /// already cached when RocketLight begins.
        /// </summary>
        private static string[] _chargeWaves;
        /// <summary>
        /// Every cue leaf submitted for the "RocketpackFuse" action, paired with its delay. Each
        /// sub-check records the count before spawning a pack, so WaitForChargePreparation can
        /// prove that no leaf was added before ignition.
        /// </summary>
        private static readonly List<(FortniteCuePlayer.CuePlayback Charge, float Delay)> ChargeSchedules = new List<(FortniteCuePlayer.CuePlayback, float)>(32);
        /// <summary>
        /// Only calls on this instance are timed and counted by the fire and light hooks;
        /// WatchRocket switches it between packs.
        /// </summary>
        private static RocketFX _measuredRocket;
        /// <summary>
        /// NaN milliseconds and -1 cached waves mean the call was not observed; MeasuredFire
        /// rejects those values.
        /// </summary>
        private static (double Ms, int CachedWaves) _fireMeasurement;
        private static (double Ms, int CachedWaves) _lightMeasurement;
        private static RocketFX _transferRocket;
        /// <summary>
        /// Holds the normalized argument of the last RocketLight call on the transfer target, the
        /// Time.time of that call and a running call count.
        /// </summary>
        private static (float NormalizedValue, float ClockTime, int Calls) _transferLight;
        /// <summary>
        /// Set by WatchRocket; when true, the hooks take text snapshots of the stock fuse or fire
        /// audio around the native call.
        /// </summary>
        private static bool _observeStockFuse, _observeStockFire;
        private static string _stockFuseBefore, _stockFuseAfter;
        private static string _stockFireBefore, _stockFireAfter;
        /// <summary>
        /// Gen-0 collection count taken just before RocketFire, and the number of collections that
        /// happened during the call.
        /// </summary>
        private static int _stockFireCollectionsBefore, _stockFireCollections;
        /// <summary>
        /// Throws unless the game is in batch mode, Photon is offline, the player is ready and the
        /// backpack slot is empty, or if a run is already pending. _result is set to PENDING before
        /// the coroutine starts, so a second Start throws until the first run ends.
        /// </summary>
        internal static string Start(MonoBehaviour owner, BuilderController controller) {
            LabAudioSilence.Validate();
            if (_result == "PENDING" || !Application.isBatchMode || !PhotonNetwork.OfflineMode ||
                !BuilderController.PlayerReady() || !Character.localCharacter.player.backpackSlot.IsEmpty())
                throw new InvalidOperationException("Use the private muted offline lab with an empty backpack slot.");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(controller)));
            return "STARTED native Rocketpack fuse, worn and ground flight, and stock fallback";
        }
        internal static string Probe() => _result ?? "FAIL native Rocketpack check was not started";
        /// <summary>
        /// Steps the inner enumerator by hand because a yield return cannot sit inside a try that
        /// has a catch. An exception from MoveNext becomes the FAIL result and ends the loop, and
        /// disposing the enumerator runs any finally blocks still pending in Run.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run) {
            using (run as IDisposable)
                while (true) {
                    try {
                        if (!run.MoveNext()) break;
                    }
                    catch (Exception ex) {
                        _result = "FAIL native Rocketpack: " + ex;
                        break;
                    }
                    // Hands whatever Run yielded (a WaitUntil or null) back to Unity, so the waits
                    // keep their meaning.
                    yield return run.Current;
                }
        }
        private static void Check(bool condition, string message) {
            if (!condition) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// The timeout callback does nothing, so after the realtime timeout (4 s by default) the
        /// coroutine simply resumes. Callers follow each wait with a Check on the same condition to
        /// turn a timeout into a failure.
        /// </summary>
        private static WaitUntil Until(System.Func<bool> predicate, double seconds = 4.0) {
            return new WaitUntil(predicate, TimeSpan.FromSeconds(seconds), () => { }, WaitTimeoutMode.Realtime);
        }
        /// <summary>
        /// Points the hooks at one RocketFX and clears every measurement and snapshot, so a value
        /// seen later can only come from this rocket's next native call.
        /// </summary>
        private static void WatchRocket(RocketFX fx, bool stockFuse = false, bool stockFire = false) {
            _measuredRocket = fx; _fireMeasurement = (double.NaN, -1); _lightMeasurement = (double.NaN, -1);
            _observeStockFuse = stockFuse; _observeStockFire = stockFire;
            _stockFireAfter = _stockFireBefore = _stockFuseAfter = _stockFuseBefore = null;
            _stockFireCollectionsBefore = _stockFireCollections = 0;
        }
        /// <summary>
        /// Harmony prefix on RocketFire. Setting __state to 0 for any other instance tells
        /// AfterFire to skip it. The cached-wave count is taken before the native body runs, so it
        /// shows how many flight waves were already prepared.
        /// </summary>
        private static void BeforeFire(RocketFX __instance, out long __state) {
            __state = 0;
            if (__instance != _measuredRocket) return;
            _fireMeasurement.CachedWaves = _rocketWaves.Count(FortniteAudio.Cached);
            if (_observeStockFire) {
                _stockFireBefore = SnapshotStockAudio(__instance.fireSFX, "fireSFX", true);
                _stockFireCollectionsBefore = GC.CollectionCount(0);
            }
            // The timestamp is taken last, so counting and snapshotting are not included in the
            // measured time.
            __state = Stopwatch.GetTimestamp();
        }
        private static void AfterFire(RocketFX __instance, long __state) {
            if (__state == 0) return;
            // Converts Stopwatch ticks to milliseconds; for example, 25,000 ticks at a frequency
            // of 10,000,000 gives 2.5 ms.
            _fireMeasurement.Ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            if (_observeStockFire) {
                _stockFireCollections = GC.CollectionCount(0) - _stockFireCollectionsBefore;
                _stockFireAfter = SnapshotStockAudio(__instance.fireSFX, "fireSFX", true);
            }
        }
        /// <summary>
        /// __0 is RocketLight's first argument. The transfer check expects it to be 1/1.5 (about
        /// 0.667).
        /// </summary>
        private static void BeforeLight(RocketFX __instance, float __0, out long __state) {
            __state = 0;
            // Recorded before the measured-rocket test because in CheckTransfer the worn RocketFX
            // is both the transfer target and the measured rocket, and other rockets must still be
            // logged.
            if (__instance == _transferRocket)
                _transferLight = (__0, Time.time, _transferLight.Calls + 1);
            if (__instance != _measuredRocket) return;
            _lightMeasurement.CachedWaves = _chargeWaves.Count(FortniteAudio.Cached);
            if (_observeStockFuse) _stockFuseBefore = SnapshotStockFuse(__instance);
            __state = Stopwatch.GetTimestamp();
        }
        private static void AfterLight(RocketFX __instance, long __state) {
            if (__state == 0) return;
            _lightMeasurement.Ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            if (_observeStockFuse) _stockFuseAfter = SnapshotStockFuse(__instance);
        }
        /// <summary>
        /// Snapshot of the stock fuse branch; the litSFX object holds the fuse AudioSources.
        /// </summary>
        private static string SnapshotStockFuse(RocketFX fx) {
            return SnapshotStockAudio(fx.litSFX, "litSFX");
        }
        /// <summary>
        /// Builds a readable description of a branch and all its AudioSources, including inactive
        /// children, for reports and failure messages. The clip is taken from the source's resource
        /// when that is an AudioClip, otherwise from source.clip; with neither, the resource's name
        /// and type are shown, or "no clip".
        /// </summary>
        private static string SnapshotStockAudio(GameObject branch, string branchName, bool includeResource = false) {
            if (!branch) return "missing " + branchName;
            AudioSource[] sources = branch.GetComponentsInChildren<AudioSource>(true);
            return $"active={branch.activeSelf}/{branch.activeInHierarchy}, {sources.Length} source(s): " +
                string.Join(" | ", sources.Select(source => {
                    AudioResource resource = source.resource;
                    AudioClip clip = resource as AudioClip ?? source.clip;
                    string clipDetails = clip ? $"{clip.name}#{clip.GetInstanceID()}/{clip.loadType}/{clip.loadState}/preload={clip.preloadAudioData}/background={clip.loadInBackground}" :
                        resource ? $"{resource.name}#{resource.GetInstanceID()}/{resource.GetType().Name}" : "no clip";
                    string resourceDetails = includeResource ? resource ? $" resource={resource.name}#{resource.GetInstanceID()}/{resource.GetType().Name}" : " resource=none" : "";
                    return $"{source.name}#{source.GetInstanceID()} [enabled={source.enabled} awake={source.playOnAwake} playing={source.isPlaying} clip={clipDetails}{resourceDetails}]";
                }));
        }
        /// <summary>
        /// Joins the fuse snapshots taken around RocketLight into one report fragment.
        /// </summary>
        private static string StockFuseObservation() => "StockFuse before [" + _stockFuseBefore + "] after [" + _stockFuseAfter + "]";
        /// <summary>
        /// Adds the fire snapshots and the gen-0 collection count during RocketFire, plus a
        /// snapshot of the fireSFX branch on the prefab loaded from Resources for comparison.
        /// </summary>
        private static string StockFireObservation() {
            GameObject instance = Resources.Load<GameObject>(Resource);
            GameObject stockBranch = instance ? instance.GetComponent<Rocketpack>()?.rocketFX?.fireSFX : null;
            return "StockFire before [" + _stockFireBefore + "] after [" + _stockFireAfter + "], prefab [" + SnapshotStockAudio(stockBranch, "fireSFX", true) + "], " + $"{_stockFireCollections} gen-0 collections during RocketFire";
        }
        /// <summary>
        /// Before ignition the stock fuse branch must be inactive and none of its sources playing.
        /// When requireLoaded is true, a source must also carry the clip named Au_BombFuse with
        /// DecompressOnLoad whose data is already Loaded, otherwise the run fails with a snapshot.
        /// </summary>
        private static void CheckStockFuseBeforeIgnition(RocketFX fx, bool requireLoaded) {
            AudioSource[] stockSources = fx.litSFX.GetComponentsInChildren<AudioSource>(true);
            Check(!fx.litSFX.activeSelf && stockSources.All(source => !source.isPlaying), "The stock fuse played before the native zero-mix RocketLight call.");
            if (!requireLoaded) return;
            AudioClip stockFuse = stockSources.Select(source => source.resource as AudioClip ?? source.clip)
                .FirstOrDefault(candidate => candidate && candidate.name == "Au_BombFuse" && candidate.loadType == AudioClipLoadType.DecompressOnLoad);
            if (!stockFuse || stockFuse.loadState != AudioDataLoadState.Loaded)
                throw new InvalidOperationException("The normal loading pass did not prepare the stock Au_BombFuse before ignition. " + SnapshotStockFuse(fx));
        }
        /// <summary>
        /// Harmony prefix on the cue runner's Add; it logs each fuse leaf with its delay, so
        /// CheckFreshCharge can check the four-immediate, two-delayed schedule.
        /// </summary>
        private static void BeforeSourceVoice(FortniteCuePlayer.Leaf leaf, FortniteCuePlayer.CuePlayback playback) {
            if (playback?.Action == "RocketpackFuse")
                ChargeSchedules.Add((playback, leaf.Delay));
        }
        /// <summary>
        /// Fails if RocketLight was not seen on the watched rocket since the last WatchRocket;
        /// otherwise reports the time and the cached charge-wave count.
        /// </summary>
        private static string MeasuredLight() {
            Check(!double.IsNaN(_lightMeasurement.Ms) && _lightMeasurement.CachedWaves >= 0, "The lab observer missed the native RocketFX.RocketLight call.");
            return $"RocketLight {_lightMeasurement.Ms:F3} ms with {_lightMeasurement.CachedWaves}/{_chargeWaves.Length} charge waves already cached";
        }
        /// <summary>
        /// Same as MeasuredLight but for RocketFire and the flight-wave count.
        /// </summary>
        private static string MeasuredFire() {
            Check(!double.IsNaN(_fireMeasurement.Ms) && _fireMeasurement.CachedWaves >= 0, "The lab observer missed the native RocketFX.RocketFire call.");
            return $"{_fireMeasurement.Ms:F3} ms with {_fireMeasurement.CachedWaves}/{_rocketWaves.Length} active Rocket Ram waves cached before RocketFire";
        }
        /// <summary>
        /// A voice has truly started only when it is playing and its timeSamples has moved past 0,
        /// not merely when it is scheduled.
        /// </summary>
        private static bool HasStartedVoice(FortniteCuePlayer.CuePlayback playback) =>
            playback?.Active == true && FortniteCuePlayer.PlaybackSources(playback).Any(voice => voice.isPlaying && voice.timeSamples > 0);
        /// <summary>
        /// Null counts as silent; otherwise the playback must be inactive and have no sources left.
        /// </summary>
        private static bool IsSilent(FortniteCuePlayer.CuePlayback playback) =>
            playback == null || (!playback.Active && FortniteCuePlayer.PlaybackSources(playback).Length == 0);
        /// <summary>
        /// A missing RocketpackAudio component counts as silent; otherwise the launch, flight and
        /// wind cues must all be silent.
        /// </summary>
        private static bool IsSilent(RocketpackAudio audio) =>
            !audio || (IsSilent(audio.Launch) && IsSilent(audio.Flight) && IsSilent(audio.FlightWind));
        private static FortniteCuePlayer.CuePlayback Charge(RocketFX fx) => fx.GetComponent<RocketpackChargeAudio>()?.Charge;
        /// <summary>
        /// Polls each frame for up to 2 s of real time. Each frame asserts that no charge leaf was
        /// submitted, nothing is audible and no native fuse or flame is showing, and it finishes
        /// once PreparedChargeWaves reaches 6. It is returned as IEnumerable, so callers forward
        /// each step with foreach.
        /// </summary>
        private static IEnumerable WaitForChargePreparation(RocketFX fx, int priorSchedules, string context) {
            float deadline = Time.realtimeSinceStartup + 2f;
            while (true) {
                Check(ChargeSchedules.Count == priorSchedules && IsSilent(Charge(fx)) && !fx.litSFX.activeSelf && !fx.fireVFX.isEmitting &&
                    IsSilent(fx.GetComponent<RocketpackAudio>()), "Preparing the " + context + " Rocketpack admitted a voice or played a native effect before ignition.");
                int prepared = RocketpackChargeAudio.PreparedChargeWaves;
                if (prepared == 6) yield break;
                Check(Time.realtimeSinceStartup < deadline, $"The available {context} Rocketpack did not automatically prepare six charge leaves ({prepared} ready).");
                yield return null;
            }
        }
        /// <summary>
        /// Checks the charge started by one RocketLight: exactly six leaves, four at delay 0 and
        /// two at 0.8 s (tolerance 0.0001), on six voices whose clips belong to the fuse wave set
        /// and route to a mixer group. It then times when each voice first advances, relative to
        /// the dspTime captured at ignition.
        /// </summary>
        private static IEnumerable CheckFreshCharge(RocketFX fx, FortniteCuePlayer.CuePlayback charge,
            double start, string context, System.Action<string> report = null) {
            HashSet<string> waves = FortniteCuePlayer.WaveNamesForAction("RocketpackFuse").ToHashSet();
            AudioSource[] voices = FortniteCuePlayer.PlaybackSources(charge);
            float[] schedule = ChargeSchedules.Where(entry => ReferenceEquals(entry.Charge, charge)).Select(entry => entry.Delay).ToArray();
            Check(schedule.Count(delay => Mathf.Abs(delay) < 0.0001f) == 4 &&
                schedule.Count(delay => Mathf.Abs(delay - 0.8f) < 0.0001f) == 2 && schedule.Length == 6,
                "The " + context + " source did not submit exactly four immediate and two .8s-delayed charge leaves.");
            Check(charge?.Action == "RocketpackFuse" && charge.Anchor == fx.transform && charge.ActiveVoices == 6 && !fx.litSFX.activeSelf &&
                voices.Length == 6 && voices.All(voice => voice.clip && waves.Contains(voice.clip.name) && voice.outputAudioMixerGroup),
                "The " + context + " source charge did not schedule six original waves on the native fuse anchor.");
            // NaN marks a voice not yet heard; polling stops when all are heard or after 1.4 s of
            // real time.
            double[] heardAt = Enumerable.Repeat(double.NaN, voices.Length).ToArray();
            float deadline = Time.realtimeSinceStartup + 1.4f;
            while (heardAt.Any(double.IsNaN) && Time.realtimeSinceStartup < deadline) {
                // Each frame the same charge object must still be attached, with no stock fuse,
                // flame or flight voice.
                Check(ReferenceEquals(charge, Charge(fx)) && !fx.litSFX.activeSelf && !fx.fireVFX.isEmitting &&
                    IsSilent(fx.GetComponent<RocketpackAudio>()),
                    "The " + context + " fuse replayed its charge or started a flight voice early.");
                for (int index = 0; index < voices.Length; index++)
                    if (double.IsNaN(heardAt[index]) && voices[index] && voices[index].timeSamples > 0)
                        heardAt[index] = AudioSettings.dspTime - start;
                if (heardAt.Any(double.IsNaN)) yield return null;
            }
            // Voices and schedule entries are paired by position, so the i-th source is taken to
            // be the i-th submitted leaf.
            double[] delayed = heardAt.Where((_, index) => schedule[index] > 0.001f).ToArray();
            // At least one immediate voice must be heard, and each delayed one no earlier than
            // 0.74 s; for example, a delayed voice first heard at 0.812 s passes, one at 0.70 s
            // fails.
            Check(heardAt.Where((_, index) => schedule[index] <= 0.001f).Any(time => !double.IsNaN(time)) && delayed.All(time => time >= 0.74),
                "The " + context + " immediate or delayed charge waves did not start as scheduled: " +
                string.Join(", ", heardAt.Select(time => time.ToString("F3"))) + ".");
            report?.Invoke($"four immediate and two .800s scheduled charge waves (delayed audio observed {delayed.Min():F3}–{delayed.Max():F3}s)");
        }
        /// <summary>
        /// A flight cue must belong to the expected action, be anchored on the rocket's transform,
        /// have a started voice and use only non-looping clips from that action's waves, each
        /// routed to a mixer group.
        /// </summary>
        private static void CheckCue(FortniteCuePlayer.CuePlayback playback, string action, RocketFX fx) {
            HashSet<string> waves = FortniteCuePlayer.WaveNamesForAction(action).ToHashSet();
            AudioSource[] voices = FortniteCuePlayer.PlaybackSources(playback);
            Check(playback?.Action == action && playback.Anchor == fx.transform && HasStartedVoice(playback) &&
                voices.All(voice => voice.clip && waves.Contains(voice.clip.name) && !voice.loop && voice.outputAudioMixerGroup),
                "The " + action + " source did not play its finite original waves on the moving " + fx.name + " anchor.");
        }
        /// <summary>
        /// Expects native flame with the stock fire and fuse branches inactive, waits up to 1 s for
        /// launch, flight and wind to start, and checks each cue. It then proves the flight voice
        /// follows the rocket: the rocket must move at least 0.2 m, the voice at least 0.1 m while
        /// staying within 1.5 m of it, and all three playback objects must be the same ones (no
        /// replay).
        /// </summary>
        private static IEnumerable CheckFlight(RocketFX fx, string context) {
            RocketpackAudio audio = fx.GetComponent<RocketpackAudio>();
            Check(audio && fx.fireVFX.isEmitting && !fx.fireSFX.activeSelf && !fx.litSFX.activeSelf,
                "The " + context + " launch did not preserve native flame and fuse cutoff or still started stock flight audio.");
            yield return Until(() => HasStartedVoice(audio.Launch) && HasStartedVoice(audio.Flight) && HasStartedVoice(audio.FlightWind), 1.0);
            FortniteCuePlayer.CuePlayback launch = audio.Launch, flight = audio.Flight, wind = audio.FlightWind;
            CheckCue(launch, LaunchCue, fx); CheckCue(flight, FlightCue, fx); CheckCue(wind, WindCue, fx);
            AudioSource source = FortniteCuePlayer.PlaybackSources(flight).First(voice => voice.isPlaying);
            Vector3 position = fx.transform.position, voicePosition = source.transform.position;
            yield return Until(() => fx && Vector3.Distance(position, fx.transform.position) >= 0.2f, 1.0);
            // One more frame lets the voice's transform catch up with the rocket's latest position
            // before the distances are compared.
            yield return null;
            Check(fx && Vector3.Distance(position, fx.transform.position) >= 0.2f &&
                Vector3.Distance(voicePosition, source.transform.position) >= 0.1f &&
                Vector3.Distance(source.transform.position, fx.transform.position) < 1.5f &&
                ReferenceEquals(audio.Launch, launch) && ReferenceEquals(audio.Flight, flight) && ReferenceEquals(audio.FlightWind, wind),
                "The " + context + " flight voice did not follow actual native motion or replayed a cue.");
        }
        /// <summary>
        /// Finds AOE objects by the "(Clone)" suffix that Instantiate adds to the prefab's name.
        /// </summary>
        private static AOE[] Explosions(string prefab) => UnityEngine.Object.FindObjectsByType<AOE>(FindObjectsSortMode.None).Where(effect => effect.name == prefab + "(Clone)").ToArray();
        /// <summary>
        /// Inert rockets ejected after worn flight, found by their clone name among every Rigidbody
        /// in the scene.
        /// </summary>
        private static GameObject[] Ejected() => UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)
            .Where(body => body.name == "InertRocket(Clone)").Select(body => body.gameObject).ToArray();
        /// <summary>
        /// An 8 x 0.5 x 8 m box on the Map layer, placed 1.4 m below a lane so the Scout has ground
        /// to stand on high in open air.
        /// </summary>
        private static GameObject Footing(Vector3 position) {
            var footing = new GameObject("Lab Rocketpack footing") { layer = LayerMask.NameToLayer("Map"), transform = { position = position } };
            footing.AddComponent<BoxCollider>().size = new Vector3(8f, .5f, 8f);
            return footing;
        }
        /// <summary>
        /// Records the Scout's selected tool, mix volume, ragdoll poses and the inert rockets that
        /// already exist, so the finally block can put everything back and count only new
        /// ejections.
        /// </summary>
        private static IEnumerator Run(BuilderController controller) {
            var scout = Character.localCharacter; var inventory = scout.refs.items; var slot = scout.player.backpackSlot;
            var movement = scout.refs.movement; var visuals = scout.refs.backpackHandler.rocketpackVisuals; var fx = visuals.rocketFX;
            Optionable<byte> originalTool = inventory.currentSelectedSlot;
            var originalMix = FortniteAudio.MixVolume;
            var bodies = scout.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            var poses = bodies.Select(body => (body.position, body.rotation, body.linearVelocity, body.angularVelocity)).ToArray();
            var knownEjects = Ejected().ToHashSet();
            // Moves every ragdoll body to its captured pose plus the offset. Velocities are zeroed
            // unless restoreVelocity is true, and Physics.SyncTransforms makes the new positions
            // visible to physics at once. Called with Vector3.zero and true, it restores the
            // original state.
            Action<Vector3, bool> placeScout = (offset, restoreVelocity) => {
                for (int index = 0; index < bodies.Length; index++) {
                    Rigidbody body = bodies[index];
                    if (!body) continue;
                    var pose = poses[index];
                    body.position = pose.position + offset;
                    body.rotation = pose.rotation;
                    body.transform.SetPositionAndRotation(body.position, pose.rotation);
                    body.linearVelocity = restoreVelocity ? pose.linearVelocity : Vector3.zero;
                    body.angularVelocity = restoreVelocity ? pose.angularVelocity : Vector3.zero;
                }
                Physics.SyncTransforms();
            };
            // Standing means grounded and not struggling; the wait and the Check that follows both
            // use this condition.
            Func<bool> grounded = () => scout.data.isGrounded && !scout.refs.afflictions.isStruggling;
            Vector3 openSky = new Vector3(55f, 18f, 40f);
            var mutator = new Harmony(FireObserver);
            var fire = AccessTools.Method(typeof(RocketFX), nameof(RocketFX.RocketFire));
            var light = AccessTools.Method(typeof(RocketFX), "RocketLight");
            var sourceVoice = AccessTools.Method(typeof(FortniteCuePlayer.CueRunner), nameof(FortniteCuePlayer.CueRunner.Add));
            // Declared outside the try so the finally block can clean up whatever was created
            // before a failure.
            Backpack instance = null; Guid wornGuid = Guid.Empty; GameObject wornFooting = null, groundFooting = null;
            try {
                ChargeSchedules.Clear();
                // One wave list per flight cue; they are merged without duplicates using ordinal
                // comparison.
                string[][] cueWaves = new[] { LaunchCue, FlightCue, WindCue }.Select(action => FortniteCuePlayer.WaveNamesForAction(action).ToArray()).ToArray();
                _rocketWaves = cueWaves.SelectMany(waves => waves).Distinct(StringComparer.Ordinal).ToArray();
                _chargeWaves = FortniteCuePlayer.WaveNamesForAction("RocketpackFuse").Distinct(StringComparer.Ordinal).ToArray();
                Check(fx && fx.gameObject.activeInHierarchy && fx.litVFX && fx.fireVFX && visuals.rocketColl && bodies.Length != 0 &&
                    _chargeWaves.Length != 0 && cueWaves.All(waves => waves.Length != 0),
                    "The stock worn RocketFX or an original Rocket Ram cue graph is missing.");
                // Patching happens only after the preconditions pass, and the finally block
                // unpatches the same three methods under the same id.
                mutator.Patch(fire, prefix: new HarmonyMethod(typeof(LabRocketpackCheck), nameof(BeforeFire)), postfix: new HarmonyMethod(typeof(LabRocketpackCheck), nameof(AfterFire)));
                mutator.Patch(light, prefix: new HarmonyMethod(typeof(LabRocketpackCheck), nameof(BeforeLight)), postfix: new HarmonyMethod(typeof(LabRocketpackCheck), nameof(AfterLight)));
                mutator.Patch(sourceVoice, prefix: new HarmonyMethod(typeof(LabRocketpackCheck), nameof(BeforeSourceVoice)));
                controller.StowTools();
                // Full mix volume selects the source-audio path; CheckGround sets it to 0 for the
                // stock fallback case.
                FortniteAudio.MixVolume = 1f;
                Vector3 wornLane = scout.Center + openSky;
                wornFooting = Footing(wornLane + Vector3.down * 1.4f);
                Vector3 groundLane = wornLane + Vector3.right * 26f;
                groundFooting = Footing(groundLane + Vector3.down * 1.4f);
                placeScout(openSky, false);
                yield return Until(grounded);
                Check(scout.data.isGrounded && !scout.refs.afflictions.isStruggling, "The Scout could not stand under the private open-air Rocketpack lane.");
                // With this command-line switch the lab also requires a cold start: 15 charge
                // waves, none cached and none prepared before the first pack exists.
                bool coldRocketLab = Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "--peak-lab-cold-assets");
                int coldCharge = _chargeWaves.Count(FortniteAudio.Cached);
                int priorChargeSchedules = ChargeSchedules.Count;
                Check(!coldRocketLab || (_chargeWaves.Length == 15 && coldCharge == 0 && RocketpackChargeAudio.PreparedChargeWaves == 0),
                    $"The cold lab had {coldCharge}/{_chargeWaves.Length} charge waves before the first native Rocketpack was available.");
                // Spawns the pack 1 m beside the Scout, then waits one frame before inspecting its
                // components.
                instance = PhotonNetwork.Instantiate(Resource, scout.Center + Vector3.right, Quaternion.identity).GetComponent<Backpack>();
                yield return null;
                Check(instance && instance.backpackType == BackpackSlot.BackpackType.Rocketpack && instance.GetComponent<Rocketpack>()?.rocketFX, "The native Rocketpack prefab differs.");
                instance.Wear(scout);
                yield return Until(() => slot.backpackType == BackpackSlot.BackpackType.Rocketpack);
                wornGuid = slot.data?.guid ?? Guid.Empty;
                Check(wornGuid != Guid.Empty, "Wearing the Rocketpack did not occupy its native backpack slot.");
                // Equipping and then stowing the worn pack must not light it, must not start
                // flight and must keep the same GUID in the slot.
                inventory.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
                yield return Until(() => scout.data.currentItem is Backpack held && held.backpackType == BackpackSlot.BackpackType.Rocketpack);
                Check(scout.data.currentItem is Backpack equipped && equipped.GetComponent<Rocketpack>() is Rocketpack equippedRocket &&
                    !equippedRocket.rocketFX.fireVFX.isEmitting && IsSilent(Charge(equippedRocket.rocketFX)) &&
                    !movement.rocketActive, "The Rocketpack did not equip in slot 3 without starting native flight.");
                inventory.EquipSlot(Optionable<byte>.None);
                yield return Until(() => !scout.data.currentItem && inventory.currentSelectedSlot.IsNone);
                Check(!scout.data.currentItem && slot.data is { guid: var guid } && guid == wornGuid && !movement.rocketActive, "Stowing slot 3 lost or ignited the native Rocketpack.");
                // The worn rocket's charge must be prepared silently before ignition; the slowest
                // preparation step is read right after and goes into the report.
                foreach (object step in WaitForChargePreparation(fx, priorChargeSchedules, "worn")) yield return step;
                WatchRocket(fx);
                double slowestPreparationMs = RocketpackChargeAudio.PreparedChargeSlowestLoadMs;
                int slowestPreparationCollections = RocketpackChargeAudio.PreparedChargeSlowestLoadCollections;
                HashSet<string> preparedCharge = _chargeWaves.Where(FortniteAudio.Cached).ToHashSet(StringComparer.Ordinal);
                int preparedChargeCount = preparedCharge.Count;
                int coldRockets = _rocketWaves.Count(FortniteAudio.Cached);
                // In the cold lab, none of the 24 flight waves may be cached before RocketLight.
                Check(!coldRocketLab || (_rocketWaves.Length == 24 && coldRockets == 0),
                    $"The cold native Rocketpack had {coldRockets}/{_rocketWaves.Length} active waves cached before RocketLight, expected 0/24.");
                float wornFuseStart = Time.time;
                double wornLightClock = AudioSettings.dspTime;
                // Lights a 3 s fuse; the fire time measured later must fall in [2.94, 3.5) s.
                scout.refs.backpackHandler.LightRocket(3f);
                yield return Until(() => movement.rocketLit && Charge(fx)?.Active == true, 1.5);
                Check(movement.rocketLit && !movement.rocketActive, "The worn Rocketpack never entered its native fuse.");
                string preparedLight = MeasuredLight();
                FortniteCuePlayer.CuePlayback wornCharge = Charge(fx);
                if (coldRocketLab) {
                    var observedSources = FortniteCuePlayer.PlaybackSources(wornCharge).Select(source => source.clip.name);
                    // In the cold lab, the number of charge waves cached at RocketLight must equal
                    // the prepared set, and the clips actually playing must be exactly that set.
                    Check(_lightMeasurement.CachedWaves == preparedChargeCount && preparedCharge.SetEquals(observedSources),
                        "The cold worn fuse did not use exactly its silently prepared charge clips: " + preparedLight + ".");
                }
                string chargeProof = "";
                foreach (object step in CheckFreshCharge(fx, wornCharge, wornLightClock, "worn",
                    value => chargeProof = value)) yield return step;
                // Waits up to 4.5 s of real time for both rocketActive and native flame, asserting
                // each frame that no source launch or flight voice started early.
                float fireDeadline = Time.realtimeSinceStartup + 4.5f;
                while ((!movement.rocketActive || !fx.fireVFX.isEmitting) && Time.realtimeSinceStartup < fireDeadline) {
                    Check(IsSilent(fx.GetComponent<RocketpackAudio>()), "A source launch or flight voice was admitted before native RocketFire.");
                    yield return null;
                }
                float burnoutStart = Time.time;
                float wornFuse = burnoutStart - wornFuseStart;
                string firstFire = MeasuredFire();
                // In the cold lab, exactly five flight waves must be cached when RocketFire
                // begins.
                Check(!coldRocketLab || _fireMeasurement.CachedWaves == 5, "The native fuse did not prepare exactly five selected Rocket Ram waves: " + firstFire + ".");
                // For example, a fuse started at Time.time 10.00 and fired at 13.02 gives 3.02 s,
                // which passes; the rocket collider must also be disabled during flight.
                Check(movement.rocketActive && !movement.rocketLit && !visuals.rocketColl.enabled && wornFuse >= 2.94f && wornFuse < 3.5f,
                    $"The worn native fuse fired after {wornFuse:F3}s instead of {3f:F2}s.");
                Check(wornCharge.Stopped && IsSilent(wornCharge) && IsSilent(Charge(fx)), "The worn source charge survived native RocketFire.");
                foreach (object step in CheckFlight(fx, "worn")) yield return step;
                RocketpackAudio wornAudio = fx.GetComponent<RocketpackAudio>();
                FortniteCuePlayer.CuePlayback wornLaunch = wornAudio.Launch, wornFlight = wornAudio.Flight, wornWind = wornAudio.FlightWind;
                yield return Until(() => !movement.rocketActive, 5.0);
                float wornThrust = Time.time - burnoutStart;
                // Thrust duration must be within 0.4 s of the configured movement.rocketTime.
                Check(!movement.rocketActive && Mathf.Abs(wornThrust - movement.rocketTime) < .4f,
                    $"Native worn thrust lasted {wornThrust:F3}s versus its configured {movement.rocketTime:F2}s.");
                // After flight the slot must be emptied, the collider re-enabled, all three cues
                // silent and exactly one new inert rocket ejected.
                yield return Until(() => slot.IsEmpty() && visuals.rocketColl.enabled && IsSilent(wornFlight) && IsSilent(wornLaunch) && IsSilent(wornWind), 1.5);
                Check(!movement.rocketActive && slot.IsEmpty() && visuals.rocketColl.enabled && !fx.fireVFX.isEmitting && !fx.fireSFX.activeSelf &&
                    IsSilent(wornFlight) && IsSilent(wornLaunch) && IsSilent(wornWind) && Ejected().Count(eject => !knownEjects.Contains(eject)) == 1,
                    "Normal worn flight did not eject one inert rocket, consume the backpack, restore collision and stop sound.");
                placeScout(openSky, false);
                // Each flight wave is passed to Find before the ground runs, and the first ground
                // run is reported as the warm call.
                foreach (string wave in _rocketWaves) FortniteAudio.Find(wave);
                string warmFire = "", stockFire = "", transfer = "";
                // Order: a complete warm ground flight, a ground flight disabled after fire, an
                // aborted fuse, then the zero-mix stock fallback, which requires loaded stock
                // clips only outside the cold lab.
                foreach (object step in CheckGround(groundLane, false, true, value => warmFire = value)) yield return step;
                foreach (object step in CheckGround(groundLane, false, false)) yield return step;
                foreach (object step in CheckAbortedFuse(groundLane)) yield return step;
                foreach (object step in CheckGround(groundLane, true, false, value => stockFire = value, !coldRocketLab)) yield return step;
                // The fallback run left the mix at 0; the transfer check needs the source path
                // again.
                FortniteAudio.MixVolume = 1f;
                foreach (object step in CheckTransfer(scout, groundLane, value => transfer = value)) yield return step;
                LabAudioSilence.Validate();
                _result = $"PASS native Rocketpack: automatic silent charge preparation {coldCharge}/{_chargeWaves.Length} before spawn to {preparedChargeCount}/{_chargeWaves.Length} before worn ignition, slowest wave step {slowestPreparationMs:F3} ms ({slowestPreparationCollections} gen-0 collections). " +
                    $"Worn fuse {wornFuse:F3}s and thrust {wornThrust:F3}s, {coldRockets}/{_rocketWaves.Length} active waves cached before RocketLight. Worn {preparedLight}. First source call {firstFire}. " +
                    "Warm source call " + warmFire + ". Zero-mix stock call " + stockFire + ". Fresh worn and ground charge verified, " +
                    chargeProof + ". " + transfer + ". Original launch and moving finite flight plus wind, worn ejection and slot consumption, native ground explosion, cancelled pending charge on interrupted fuse, and stock fuse/fire fallback";
            }
            finally {
                // Undoes the patches and static state whether Run passed, failed or was stopped,
                // then puts the scene back: flags off, flame and fuse off, collider on, the worn
                // pack removed, new inert rockets destroyed, the original tool and pose restored
                // and the footings destroyed.
                mutator.Unpatch(fire, HarmonyPatchType.All, FireObserver);
                mutator.Unpatch(light, HarmonyPatchType.All, FireObserver);
                mutator.Unpatch(sourceVoice, HarmonyPatchType.All, FireObserver);
                _measuredRocket = null; _transferRocket = null; _observeStockFuse = _observeStockFire = false; _stockFuseAfter = _stockFuseBefore = null;
                _chargeWaves = null; _rocketWaves = null; ChargeSchedules.Clear();
                FortniteAudio.MixVolume = originalMix;
                movement.rocketActive = movement.rocketLit = false;
                if (fx) { fx.RocketExtinguish(); fx.litSFX.SetActive(false); }
                if (visuals && visuals.rocketColl) visuals.rocketColl.enabled = true;
                // Empties the slot only if it still holds the pack this run put on.
                if (wornGuid != Guid.Empty && slot.data?.guid == wornGuid) scout.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
                if (instance) PhotonNetwork.Destroy(instance.gameObject);
                foreach (var eject in Ejected().Where(eject => !knownEjects.Contains(eject))) UnityEngine.Object.Destroy(eject);
                inventory.EquipSlot(originalTool);
                placeScout(Vector3.zero, true);
                if (wornFooting) UnityEngine.Object.Destroy(wornFooting);
                if (groundFooting) UnityEngine.Object.Destroy(groundFooting);
            }
        }
        /// <summary>
        /// Lights a ground pack, waits 2.2 s of its 3 s fuse and wears it with the remainder
        /// between 0.45 and 0.95 s. The worn fuse must then run once through the stock path: one
        /// RocketLight call with normalized 1/1.5, about one second of fuse (within 0.2 s), and no
        /// source charge replay.
        /// </summary>
        private static IEnumerable CheckTransfer(Character scout, Vector3 position, System.Action<string> report) {
            int priorChargeSchedules = ChargeSchedules.Count;
            GameObject pack = PhotonNetwork.Instantiate(Resource, position, Quaternion.identity);
            Rocketpack ground = pack.GetComponent<Rocketpack>();
            BackpackSlot slot = scout.player.backpackSlot;
            CharacterMovement movement = scout.refs.movement;
            RocketFX worn = scout.refs.backpackHandler.rocketpackVisuals.rocketFX;
            Guid guid = Guid.Empty;
            try {
                yield return null;
                guid = ground.backpack.data.guid;
                foreach (object step in WaitForChargePreparation(ground.rocketFX, priorChargeSchedules, "ground transfer candidate")) yield return step;
                float wearAt = Time.time + 2.2f;
                ground.Light();
                yield return Until(() => ground.lit && Charge(ground.rocketFX)?.Active == true, 1.5);
                FortniteCuePlayer.CuePlayback oldCharge = Charge(ground.rocketFX);
                Check(oldCharge?.Anchor == ground.rocketFX.transform && !ground.rocketFX.litSFX.activeSelf,
                    "The ground Rocketpack started the transfer trial without its source charge.");
                while (Time.time < wearAt) yield return null;
                // Remaining fuse as stored in the backpack data; for example, 3 s minus 2.2 s
                // gives about 0.8 s, inside the accepted range.
                float remaining = ground.backpack.GetData<BackpackData>(DataEntryKey.Backpack).litRocketData;
                Check(guid != Guid.Empty && remaining > 0.45f && remaining < 0.95f && slot.IsEmpty() && !ground.backpack.blockInteraction,
                    $"The ground Rocketpack could not be worn at its sub-second native fuse remainder ({remaining:F3}s).");
                _transferLight = default;
                // Set before Wear so the hook catches the RocketLight call that wearing triggers
                // on the worn RocketFX; stock fuse snapshots are on and fire snapshots off.
                _transferRocket = worn;
                WatchRocket(worn, true, false);
                ground.backpack.Wear(scout);
                // Checked right after Wear in the same frame: the ground charge must already be
                // stopped.
                Check(oldCharge.Stopped && IsSilent(oldCharge), "Picking up the lit Rocketpack left its ground charge attached.");
                yield return Until(() => slot.data?.guid == guid && movement.rocketLit && worn.litSFX.activeSelf, 2.0);
                Check(pack == null && slot.data?.guid == guid && _transferLight.Calls == 1 &&
                    Mathf.Abs(_transferLight.NormalizedValue - (1f / 1.5f)) < .0001f && worn.litSFX.activeSelf &&
                    IsSilent(Charge(worn)) && IsSilent(worn.GetComponent<RocketpackAudio>()),
                    $"The same Rocketpack did not transfer to one stock worn fuse at the native one-second clamp (normalized {_transferLight.NormalizedValue:F3}, {_transferLight.Calls} calls).");
                string partialLight = MeasuredLight() + ", " + StockFuseObservation();
                float deadline = Time.realtimeSinceStartup + 2.2f;
                while ((!movement.rocketActive || !worn.fireVFX.isEmitting) && Time.realtimeSinceStartup < deadline) {
                    Check(IsSilent(oldCharge) && IsSilent(Charge(worn)) && IsSilent(worn.GetComponent<RocketpackAudio>()),
                        "The partial transferred fuse replayed original charge or admitted flight early.");
                    yield return null;
                }
                // Fuse length is measured from the recorded RocketLight time, not from when Wear
                // was called.
                float wornFuse = Time.time - _transferLight.ClockTime;
                Check(movement.rocketActive && worn.fireVFX.isEmitting && !worn.litSFX.activeSelf && IsSilent(oldCharge) && IsSilent(Charge(worn)) &&
                    _transferLight.Calls == 1 && !double.IsNaN(_fireMeasurement.Ms) && Mathf.Abs(wornFuse - 1f) < .2f,
                    $"The transferred Rocketpack did not fire after its clamped one-second stock fuse ({wornFuse:F3}s).");
                foreach (object step in CheckFlight(worn, "transferred worn")) yield return step;
                yield return Until(() => !movement.rocketActive && slot.IsEmpty() && IsSilent(worn.GetComponent<RocketpackAudio>()), 5.0);
                Check(!movement.rocketActive && slot.IsEmpty() && IsSilent(worn.GetComponent<RocketpackAudio>()),
                    "The transferred Rocketpack did not consume its slot and stop after native flight.");
                report(
                    $"Ground-to-worn retained the GUID, stopped the old charge and clamped {remaining:F3}s to {wornFuse:F3}s of stock fuse, {partialLight}");
            }
            finally {
                _transferRocket = null;
                // Deletes the backpack only if the slot still holds this transferred pack.
                if (guid != Guid.Empty && slot.data?.guid == guid) scout.refs.items.DeleteMyBackpack();
                if (pack) PhotonNetwork.Destroy(pack);
            }
        }
        // Disabling a lit ground Rocketpack must cancel its waiting source charge and later native ignition.
        private static IEnumerable CheckAbortedFuse(Vector3 position) {
            // The pack is lit after its charge is prepared, and the test aborts 0.45 s later,
            // before the two 0.8 s delayed leaves can start.
            int priorChargeSchedules = ChargeSchedules.Count;
            GameObject pack = PhotonNetwork.Instantiate(Resource, position, Quaternion.identity);
            Rocketpack rocket = pack.GetComponent<Rocketpack>();
            RocketFX fx = rocket.rocketFX;
            try {
                yield return null;
                foreach (object step in WaitForChargePreparation(fx, priorChargeSchedules, "ground interruption")) yield return step;
                WatchRocket(fx);
                rocket.Light();
                yield return Until(() => rocket.lit && Charge(fx)?.Active == true, 1.5);
                FortniteCuePlayer.CuePlayback charge = Charge(fx);
                Check(charge?.ActiveVoices == 6 && !fx.litSFX.activeSelf, "The interruption case never scheduled the source fuse and delayed pair.");
                HashSet<AudioSource> pending = FortniteCuePlayer.PlaybackSources(charge).ToHashSet();
                float abortAt = Time.time + 0.45f;
                while (Time.time < abortAt) {
                    Check(rocket.lit && ReferenceEquals(Charge(fx), charge) && IsSilent(fx.GetComponent<RocketpackAudio>()), "The interrupted fuse replayed or started flight before the abort.");
                    // Voices that start are dropped from the set, so after the wait only the two
                    // delayed voices should remain with timeSamples still 0.
                    pending.RemoveWhere(voice => voice && voice.timeSamples > 0);
                    yield return null;
                }
                Check(pending.Count == 2 && pending.All(voice => voice && voice.timeSamples == 0), "The .8s delayed charge pair was not still pending at the .45s abort.");
                // Disabling the pack must stop the charge in the same frame.
                pack.SetActive(false);
                Check(charge.Stopped && IsSilent(charge), "Disabling the lit ground Rocketpack kept source charge voices queued.");
                yield return null;
                pack.SetActive(true);
                // After re-enable, it watches the full 3 s fuse plus 0.1 s: no RocketFire may be
                // observed (Ms stays NaN), no flame and no audio.
                float deadline = Time.time + 3f + .1f;
                while (Time.time < deadline) {
                    Check(double.IsNaN(_fireMeasurement.Ms) && !fx.fireVFX.isEmitting && IsSilent(charge) && IsSilent(Charge(fx)) && IsSilent(fx.GetComponent<RocketpackAudio>()),
                        "An aborted ground fuse replayed or fired after re-enable.");
                    yield return null;
                }
            }
            finally { if (pack) PhotonNetwork.Destroy(pack); }
        }
        /// <summary>
        /// With fallback, the mix is set to 0 and the stock fuse and fire branches must carry the
        /// sound; otherwise the source charge and flight cues must. With complete, the pack flies
        /// until it is destroyed and must explode once; otherwise it is disabled after fire and
        /// must not replay or explode when re-enabled.
        /// </summary>
        private static IEnumerable CheckGround(Vector3 position, bool fallback, bool complete,
            System.Action<string> report = null, bool requireLoadedStock = false) {
            FortniteAudio.MixVolume = fallback ? 0f : 1f;
            int priorChargeSchedules = ChargeSchedules.Count;
            GameObject pack = PhotonNetwork.Instantiate(Resource, position, Quaternion.identity);
            Rocketpack rocket = pack.GetComponent<Rocketpack>();
            RocketFX fx = rocket.rocketFX;
            string explosion = rocket.explosionPrefab.name;
            HashSet<AOE> knownExplosions = Explosions(explosion).ToHashSet();
            // Re-queried each call, so it counts only explosions spawned since this check began.
            AOE[] spawnedEffects() => Explosions(explosion).Where(effect => !knownExplosions.Contains(effect)).ToArray();
            try {
                FortniteCuePlayer.CuePlayback launch = null, flight = null, wind = null;
                yield return null;
                Check(rocket.backpack.itemState == ItemState.Ground && !rocket.lit && !fx.fireVFX.isEmitting, "The ground Rocketpack did not start as an unlit native pickup.");
                double groundChargeMs = 0;
                int groundChargeCollections = 0;
                if (!fallback) {
                    foreach (object yielded in WaitForChargePreparation(fx, priorChargeSchedules, "ground")) yield return yielded;
                    groundChargeMs = RocketpackChargeAudio.PreparedChargeSlowestLoadMs;
                    groundChargeCollections = RocketpackChargeAudio.PreparedChargeSlowestLoadCollections;
                } else {
                    CheckStockFuseBeforeIgnition(fx, requireLoadedStock);
                    AudioSource[] stockFire = fx.fireSFX.GetComponentsInChildren<AudioSource>(true);
                    Check(!fx.fireSFX.activeSelf && stockFire.All(source => !source.isPlaying), "The stock launch voices played before native thrust.");
                    // Requires that exactly the two stock launch clips, by name, are loaded before
                    // ignition.
                    if (requireLoadedStock) Check(stockFire.Select(source => source.resource as AudioClip ?? source.clip)
                        .Where(clip => clip && clip.loadState == AudioDataLoadState.Loaded).Select(clip => clip.name)
                        .ToHashSet(StringComparer.Ordinal).SetEquals(new[] { "rocket LOOP", "Au_Fire_Loop" }),
                        "The normal loading pass did not prepare both stock launch voices. " + SnapshotStockAudio(fx.fireSFX, "fireSFX", true));
                }
                float lightAt = Time.time;
                double lightClock = AudioSettings.dspTime;
                WatchRocket(fx, fallback, fallback);
                rocket.Light();
                // The ignition signal differs: the stock fuse branch activates in fallback, the
                // source charge becomes active otherwise.
                yield return Until(() => rocket.lit && (fallback ? fx.litSFX.activeSelf : Charge(fx)?.Active == true), 1.5);
                string light = fallback ? MeasuredLight() + ", " + StockFuseObservation() : MeasuredLight();
                FortniteCuePlayer.CuePlayback charge = Charge(fx);
                Check(rocket.lit && fx.litVFX.isPlaying && !fx.fireVFX.isEmitting && IsSilent(fx.GetComponent<RocketpackAudio>()),
                    "The ground Rocketpack did not preserve the native fuse particles or began flight early.");
                if (!fallback) {
                    foreach (object yielded in CheckFreshCharge(fx, charge, lightClock, "ground")) yield return yielded;
                } else
                    Check(fx.litSFX.activeInHierarchy && fx.litSFX.GetComponent<AudioSource>() is { enabled: true } && IsSilent(charge), "Zero source mix did not retain the stock ground fuse audio.");
                yield return Until(() => fx.fireVFX.isEmitting, 4.5);
                // Ground fuse must fall in [2.94, 3.55) s from Light to the first emitting flame.
                float fireAt = Time.time, groundFuse = fireAt - lightAt;
                string fire = fallback ? MeasuredFire() + ", " + StockFireObservation() : MeasuredFire();
                // In fallback the charge may be null; the "fallback ||" guard avoids reading
                // Stopped, and IsSilent treats null as silent.
                Check(fx.fireVFX.isEmitting && !fx.litSFX.activeSelf && (fallback || charge.Stopped) && IsSilent(charge) && IsSilent(Charge(fx)) && groundFuse >= 2.94f && groundFuse < 3.55f,
                    $"The native ground fire did not end its fuse or start original flame at {groundFuse:F3}s.");
                if (!fallback)
                    foreach (object yielded in CheckFlight(fx, "ground")) yield return yielded;
                RocketpackAudio audio = fx.GetComponent<RocketpackAudio>();
                launch = audio?.Launch;
                flight = audio?.Flight;
                wind = audio?.FlightWind;
                if (fallback)
                    Check(fx.fireSFX.activeInHierarchy && fx.fireSFX.GetComponent<AudioSource>() is { enabled: true } && IsSilent(audio),
                        "Zero source mix must use the stock FireSFX with native flame and no source playback.");
                if (complete) {
                    // The pack object is destroyed when ground flight ends; thrust must be within
                    // 0.45 s of 3 s.
                    yield return Until(() => !pack, 5.0);
                    float thrust = Time.time - fireAt;
                    Check(pack == null && Mathf.Abs(thrust - 3f) < .45f,
                        $"The native ground Rocketpack flew for {thrust:F3}s instead of its stock three seconds.");
                    yield return Until(() => IsSilent(flight) && IsSilent(launch) && IsSilent(wind), 1.5);
                    Check(IsSilent(flight) && IsSilent(launch) && IsSilent(wind) && spawnedEffects().Length == 1,
                        "The native ground Rocketpack did not explode once, remove the pickup and end its original sounds.");
                    report?.Invoke(
                        $"{light}, slowest ground charge preparation wave {groundChargeMs:F3} ms ({groundChargeCollections} gen-0 collections), RocketFire {fire}, ground fuse {groundFuse:F3}s and thrust {thrust:F3}s");
                } else {
                    // Disabling right after fire must stop all three cues within 1 s.
                    pack.SetActive(false);
                    yield return Until(() => IsSilent(flight) && IsSilent(launch) && IsSilent(wind), 1.0);
                    Check(IsSilent(flight) && IsSilent(launch) && IsSilent(wind), "Disabling the ground Rocketpack left original audio attached.");
                    pack.SetActive(true);
                    yield return null;
                    Check(IsSilent(audio) && spawnedEffects().Length == 0,
                        "Re-enabling an interrupted ground Rocketpack replayed original audio or completed its canceled native explosion.");
                    report?.Invoke($"{light}, RocketFire {fire}, ground fuse {groundFuse:F3}s");
                }
            }
            finally {
                if (pack) {
                    // A pack left disabled by the interrupted path is reactivated before
                    // PhotonNetwork.Destroy.
                    if (!pack.activeSelf) pack.SetActive(true);
                    PhotonNetwork.Destroy(pack);
                }
                // Removes only the explosions spawned during this check.
                foreach (AOE effect in spawnedEffects()) UnityEngine.Object.Destroy(effect.gameObject);
            }
        }
    }
}
