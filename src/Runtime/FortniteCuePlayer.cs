/*
 * Builds sound cue graphs from JSON catalogs into an in-memory node table and plays a named action
 * by walking that graph into flat leaves: one clip each, with its own gain, pitch, delay,
 * attenuation, crossfades and envelopes. Loading happens lazily on first use and fills shared
 * static tables (cues, attenuation assets, curves) that every later walk reads. Playback goes
 * through a single persistent runner component that turns each leaf into an AudioSource voice and
 * updates distance gain, envelopes, fades and low-pass cutoff every frame. CuePlayback handles
 * group the voices of one call so callers can retune, fade or stop them together.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Compiles and plays the complete source SoundCue graphs that supplied
    /// one-shot and modulated Fortnite actions. Runtime randomization, crossfades,
    /// delays, mixes, modulations, envelopes, cumulative concatenation and
    /// attenuation reproduce the source tree.
    /// </summary>
    public static class FortniteCuePlayer
    {
        /// <summary>
        /// Created on demand by GetRunner and destroyed only by Release, so every playback path
        /// shares this one voice pool.
        /// </summary>
        private static CueRunner _runner;
        /// <summary>
        /// Set before any file is read, so a catalog that fails to parse is not retried on every
        /// call; only Release clears it.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Caps live voices in the runner and bounds the concurrency limit read from cue data.
        /// </summary>
        private const int MaximumVoices = 96;
        /// <summary>
        /// Keyed by action name, case-insensitively; a later catalog that defines the same action
        /// replaces the earlier graph.
        /// </summary>
        private static readonly Dictionary<string, Cue> Cues = new Dictionary<string, Cue>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JObject> Attenuations = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JObject> Curves = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Memoizes the time-sorted keys of each attenuation curve object, so the sort runs once
        /// per curve rather than once per voice per frame.
        /// </summary>
        private static readonly Dictionary<JObject, JObject[]> OrderedAttenuationKeys = new Dictionary<JObject, JObject[]>();
        /// <summary>
        /// Per "action:nodeName" set of child indices already drawn by a random node that rotates
        /// without replacement; it survives across plays so the rotation continues between calls.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> UsedRandom = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Holds warning keys already logged, so each distinct problem is reported once until
        /// Release clears the set.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();
        private static readonly System.Random Random = new System.Random();

        public static bool Play(string action, Vector3? position = null, float gain = 0.35f, float startDelay = 0f)
        {
            // The handle is discarded, so callers of this overload can't stop or retune the sound
            // later.
            return PlayTracked(action, position, gain, out _, startDelay, false);
        }

        internal static bool PlayTracked(
            string action,
            Vector3? position,
            float gain,
            out CuePlayback playback,
            float startDelay = 0f,
            bool loopOnly = false)
        {
            // Rejects an empty action and a gain that is NaN, infinite or not positive before
            // touching the catalog, so a bad call never triggers loading.
            playback = null;
            if (string.IsNullOrWhiteSpace(action) || !Finite(gain) || gain <= 0f) return false;
            Load();
            if (!Cues.TryGetValue(action, out var cue)) return false;
            // The cue's root properties (pitch multiplier, attenuation, concurrency) sit on the
            // node typed "SoundCue"; raw graphs without one leave this null and skip cue-level
            // attenuation.
            var soundCue = cue.Nodes.Values.FirstOrDefault(n => n.Type == "SoundCue")?.Properties;
            // A null result means the cue-level attenuation could not be resolved; an empty list
            // means no playable wave survived the walk.
            var leaves = PlanLeaves(cue, soundCue, gain, startDelay, false);
            if (leaves == null || leaves.Count == 0) return false;
            // With no explicit position the source is re-evaluated each frame (the follow flag
            // below), so the sound tracks the local character's head.
            var sourcePosition = position ?? SourcePosition();
            if (!Finite(sourcePosition)) return false;
            var runner = GetRunner();
            // Only these four actions honour a stop-oldest concurrency override, and only when the
            // cue enables it and gives a MaxCount. Older playbacks are stopped before the new
            // voices start, leaving room for the new one within the limit.
            if ((action == "EditEnter" || action == "EditCell" || action == "EditCancel" ||
                 action == "PickaxeSwing") &&
                soundCue != null && Boolean(soundCue, "bOverrideConcurrency", false) &&
                soundCue["ConcurrencyOverrides"] is JObject concurrency &&
                (string)concurrency["ResolutionRule"] == "EMaxConcurrentResolutionRule::StopOldest" &&
                concurrency["MaxCount"] != null)
            {
                runner.EnforceStopOldest(action, Mathf.Clamp((int)concurrency["MaxCount"], 1, MaximumVoices));
            }
            return StartVoices(runner, action, leaves, sourcePosition, position == null, loopOnly, out playback);
        }

        private static List<Leaf> PlanLeaves(
            Cue cue,
            JObject properties,
            float gain,
            float delay,
            bool deferWaveLoad)
        {
            // Seeds the root context: requested gain clamped to 0–2 times the cue volume, the cue
            // pitch multiplier, and the start delay clamped to 0–5 seconds. For example, gain 0.35
            // on a cue with volume 0.8 starts every branch at 0.28.
            var context = new Context
            {
                Gain = Mathf.Clamp(gain, 0f, 2f) * cue.Volume,
                Pitch = Float(properties, "PitchMultiplier", 1f),
                Delay = Mathf.Clamp(delay, 0f, 5f),
                DeferWaveLoad = deferWaveLoad
            };
            // An unresolved cue-level attenuation reference aborts the whole cue with null instead
            // of playing it unattenuated.
            if (properties != null && !ApplyAttenuation(properties, context)) return null;
            var planned = new List<Leaf>();
            // A fresh path set is passed so cycle detection starts empty for each plan.
            Walk(cue, cue.Root, context, planned, new HashSet<string>(), 0);
            return planned;
        }

        private static bool StartVoices(
            CueRunner runner,
            string action,
            List<Leaf> leaves,
            Vector3 source,
            bool follow,
            bool loopOnly,
            out CuePlayback playback)
        {
            // Every voice of this call shares one handle, which counts its live voices and stops
            // them as a group.
            playback = null;
            var handle = new CuePlayback { Action = action };
            try
            {
                foreach (var leaf in leaves)
                {
                    // Leaves with no clip or a non-positive gain are dropped; with loopOnly set,
                    // one-shot layers are dropped so only looping layers start.
                    if (leaf.Clip == null || leaf.Gain <= 0f || loopOnly && !leaf.Loop) continue;
                    runner.Add(leaf, source, follow, handle);
                }
            }
            catch
            {
                // If a voice fails to start partway through, the voices already added under this
                // handle are cancelled before the exception propagates, so no orphaned partial cue
                // keeps playing.
                handle.Stop();
                throw;
            }
            // A handle whose voices all failed or were skipped is not returned, so callers receive
            // null rather than an inactive handle.
            if (handle.Active) playback = handle;
            return playback != null;
        }

        /// <summary>
        /// Holds a cue planned ahead of time without its clips loaded, so clip loading can be
        /// spread over several calls and the play itself starts immediately. It can be played once.
        /// </summary>
        internal sealed class PreparedCue
        {
            private readonly string _action;
            private readonly List<Leaf> _leaves;
            /// <summary>
            /// Index of the next leaf whose clip still needs loading; it only advances.
            /// </summary>
            private int _nextWave;
            /// <summary>
            /// Makes TryPlay single-use, which also guards against scaling the stored leaf gains
            /// twice.
            /// </summary>
            private bool _used;

            internal PreparedCue(string action, List<Leaf> leaves)
            {
                _action = action;
                _leaves = leaves;
            }

            /// <summary>
            /// Loads one clip per call and returns false once every leaf has been visited, so a
            /// caller can spread loading across frames by calling it repeatedly.
            /// </summary>
            internal bool LoadNextWave()
            {
                if (_nextWave == _leaves.Count) return false;
                var leaf = _leaves[_nextWave++];
                leaf.Clip = FortniteAudio.Find(leaf.ClipName);
                return true;
            }

            internal bool TryPlay(Vector3 position, float gain, out CuePlayback playback)
            {
                playback = null;
                // The handle is consumed even when validation below fails later, so a failed
                // attempt can't be retried with the same prepared cue.
                if (_used || !Finite(position) || !Finite(gain) || gain <= 0f) return false;
                _used = true;
                // Finishes any loads the caller did not spread out beforehand.
                while (LoadNextWave()) { }
                // A cue with any missing clip is refused entirely instead of playing with a
                // missing layer.
                if (_leaves.Any(leaf => leaf.Clip == null)) return false;
                var scale = Mathf.Clamp(gain, 0f, 2f);
                // Leaf gains were planned at unit gain, so the requested gain is applied here; for
                // example, a leaf at 0.9 played with gain 0.5 becomes 0.45.
                foreach (var leaf in _leaves) leaf.Gain *= scale;
                // Prepared cues always play at a fixed position and never follow the character.
                return StartVoices(GetRunner(), _action, _leaves, position, false, false, out playback);
            }
        }

        internal static PreparedCue PrepareFinite(string action)
        {
            Load();
            // Concatenators are refused because their child offsets come from clip lengths, and
            // with deferred loading each wave reports zero duration, so sequential layers would
            // all start together.
            if (!Cues.TryGetValue(action, out var cue) ||
                cue.Nodes.Values.Any(node => node.Type == "SoundNodeConcatenator"))
            {
                return null;
            }
            var soundCue = cue.Nodes.Values.FirstOrDefault(node => node.Type == "SoundCue")?.Properties;
            // Planned at unit gain with no delay and deferred clip loading; TryPlay applies the
            // real gain later.
            var leaves = PlanLeaves(cue, soundCue, 1f, 0f, true);
            // Looping cues are refused because a prepared cue is meant to run to completion.
            if (leaves == null || leaves.Count == 0 || leaves.Any(leaf => leaf.Loop)) return null;
            return new PreparedCue(action, leaves);
        }

        /// <summary>
        /// Creates one routed AudioSource ahead of time for each of these two actions; Add consumes
        /// each reserved source the first time that action plays.
        /// </summary>
        internal static void PrepareEditVoices()
        {
            var runner = GetRunner();
            runner.ReserveFirstVoice("BlueprintEquip");
            runner.ReserveFirstVoice("EditEnter");
        }

        private static CueRunner GetRunner()
        {
            // The runner object persists across scene loads; it clears its voices itself when the
            // active scene changes.
            if (_runner == null)
            {
                var go = new GameObject("Fortnite source SoundCue voices");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<CueRunner>();
            }
            // Every access checks for a scene change first, so voices from a replaced scene are
            // cleared before new ones are added.
            _runner.SyncScene();
            return _runner;
        }

        /// <summary>
        /// Checks the main catalog by re-reading cues.json and confirming that each listed action
        /// was loaded and that every wave it references resolves to a clip. It throws
        /// InvalidDataException on the first failure and returns a summary line otherwise.
        /// </summary>
        public static string ValidateCatalog()
        {
            Load();
            var root = JObject.Parse(File.ReadAllText(Path.Combine(
                Path.GetDirectoryName(typeof(FortniteCuePlayer).Assembly.Location),
                "assets", "audio", "cues.json")));
            var actions = 0;
            var waves = 0;
            foreach (var graph in root["DeferredGraphs"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var action = (string)graph["Action"];
                // An action that was filtered out as unknown, or whose root node was missing,
                // counts as not loaded and fails here.
                if (string.IsNullOrEmpty(action) || !Cues.TryGetValue(action, out var cue))
                    throw new InvalidDataException("Source action was not loaded: " + action);
                foreach (var node in cue.Nodes.Values)
                    if (node.Type == "SoundNodeWavePlayer")
                    {
                        if (string.IsNullOrEmpty(node.Clip) ||
                            FortniteAudio.Find(Path.GetFileNameWithoutExtension(node.Clip)) == null)
                            throw new InvalidDataException("Missing source wave in " + action);
                        waves++;
                    }
                actions++;
            }
            // At least 15 actions must validate for the catalog to pass.
            if (actions < 15) throw new InvalidDataException("Tool, door, blueprint and destruction source graphs are required");
            return "PASS source cue graphs: " + actions + " actions loaded; " + waves + " wave references validated";
        }

        /// <summary>
        /// Counts the wave-player nodes of one action and throws if the action is missing, any wave
        /// is unresolvable, or the graph has no waves at all.
        /// </summary>
        internal static int ValidateAction(string action)
        {
            Load();
            if (!Cues.TryGetValue(action, out var cue))
                throw new InvalidDataException("Missing original cue graph " + action);
            var waves = 0;
            foreach (var node in cue.Nodes.Values)
                if (node.Type == "SoundNodeWavePlayer")
                {
                    if (string.IsNullOrEmpty(node.Clip) ||
                        FortniteAudio.Find(Path.GetFileNameWithoutExtension(node.Clip)) == null)
                        throw new InvalidDataException("Missing original source wave in " + action);
                    waves++;
                }
            if (waves == 0)
                throw new InvalidDataException("Original cue graph has no waveform leaves: " + action);
            return waves;
        }

        /// <summary>
        /// Yields every wave name of either the destruction actions or all other actions, so each
        /// group can be preloaded separately. A name shared by several cues is yielded once per
        /// cue.
        /// </summary>
        internal static IEnumerable<string> WarmWaveNames(bool destruction = false)
        {
            Load();
            foreach (var cue in Cues.Values)
                if (IsDestructionAction(cue.Action) == destruction)
                    foreach (var name in WaveNames(cue))
                        yield return name;
        }

        internal static IEnumerable<string> WaveNamesForAction(string action)
        {
            Load();
            return Cues.TryGetValue(action, out var cue) ? WaveNames(cue) : Array.Empty<string>();
        }

        private static IEnumerable<string> WaveNames(Cue cue)
        {
            // Extensions are stripped because the clip lookup works on bare names.
            foreach (var node in cue.Nodes.Values)
                if (node.Type == "SoundNodeWavePlayer" &&
                    !string.IsNullOrEmpty(node.Clip))
                    yield return Path.GetFileNameWithoutExtension(node.Clip);
        }

        private static bool IsDestructionAction(string action)
        {
            // Destruction actions are recognized by their "BuildDestroy" name prefix; a null
            // action counts as not destruction.
            return action?.StartsWith("BuildDestroy", StringComparison.Ordinal) ?? false;
        }

        /// <summary>
        /// Checks that a chest opening cue keeps its structure. It walks the graph four times and
        /// requires, on every walk, exactly two leaves: a latch layer at gain 1.875 with no delay
        /// and pitch 0.9–1.3, and a reward layer at gain 0.875 with a 0.05 second delay and pitch
        /// 1–1.5, both attenuated. Across the four walks four different reward clips must be
        /// chosen.
        /// </summary>
        internal static int ValidateChestOpening(string action)
        {
            if (ValidateAction(action) != 5)
                throw new InvalidDataException("Chest opening must retain all five original wave leaves");
            var cue = Cues[action];
            var selectedRewards = new HashSet<string>();
            var openingSamples = 0;
            // Names the random node that picks the reward layer; its rotation state is cleared so
            // the four samples draw from a full pool.
            var key = action + ":SoundNodeRandom_6";
            // Saves any rotation already built up during play, so the finally block can put it
            // back and validation does not change which reward plays next in the game.
            var hadSequence = UsedRandom.TryGetValue(key, out var previous);
            UsedRandom.Remove(key);
            try
            {
                for (var sample = 0; sample < 4; sample++)
                {
                    // Built directly instead of through PlanLeaves, so no caller gain is applied
                    // and the expected layer gains are fixed numbers.
                    var context = new Context { Gain = cue.Volume, Pitch = 1f };
                    if (!ApplyAttenuation(cue.Nodes.Values.First(n => n.Type == "SoundCue").Properties, context))
                        throw new InvalidDataException("Chest opening attenuation missing");
                    var leaves = new List<Leaf>();
                    Walk(cue, cue.Root, context, leaves, new HashSet<string>(), 0);
                    var latch = leaves.FirstOrDefault(l => l.Clip.name == "treasure_chest_open_latch_01");
                    var sweet = leaves.FirstOrDefault(l => l.Clip.name.StartsWith("treasure_chest_sweet_shorter_", StringComparison.Ordinal));
                    if (leaves.Count != 2 || latch == null || sweet == null ||
                        Mathf.Abs(latch.Gain - 1.875f) > 0.00001f || latch.Delay != 0f ||
                        latch.Pitch < 0.9f || latch.Pitch > 1.3f ||
                        Mathf.Abs(sweet.Gain - 0.875f) > 0.00001f ||
                        Mathf.Abs(sweet.Delay - 0.05f) > 0.00001f ||
                        sweet.Pitch < 1f || sweet.Pitch > 1.5f ||
                        latch.Attenuation == null || sweet.Attenuation == null)
                        throw new InvalidDataException("Original chest opening layer/gain/pitch/delay composition differs");
                    selectedRewards.Add(sweet.Clip.name);
                    openingSamples++;
                }
                // With rotation without replacement over four rewards, four draws must all differ;
                // fewer distinct names means alternatives were lost from the graph.
                if (selectedRewards.Count != 4)
                    throw new InvalidDataException("Original chest reward alternatives were lost");
                return openingSamples;
            }
            finally
            {
                UsedRandom.Remove(key);
                if (hadSequence) UsedRandom[key] = previous;
            }
        }

        internal static bool PlaySourceWave(
            string clipName,
            Vector3 position,
            float gain,
            float pitch,
            string attenuationName)
        {
            // The public entry plays a single named clip and discards the handle.
            return PlaySourceWaveTracked(clipName, position, gain, pitch, attenuationName, out _);
        }

        internal static bool PlaySourceWaveTracked(
            string clipName,
            Vector3 position,
            float gain,
            float pitch,
            string attenuationName,
            out CuePlayback playback)
        {
            // Voices started through this overload are grouped under the construction action name,
            // which is what CountAction and ClearAction match against.
            return PlaySourceWaveTracked(
                clipName, position, gain, pitch, attenuationName, "ConstructionStart", out playback);
        }

        /// <summary>
        /// Plays one clip as a single leaf outside any cue graph, with a caller-chosen action name
        /// for grouping.
        /// </summary>
        private static bool PlaySourceWaveTracked(
            string clipName,
            Vector3 position,
            float gain,
            float pitch,
            string attenuationName,
            string action,
            out CuePlayback playback)
        {
            playback = null;
            if (!Finite(position) || !Finite(gain) || !Finite(pitch) ||
                gain <= 0f || pitch <= 0f) return false;
            Load();
            var clip = FortniteAudio.Find(clipName);
            if (clip == null) return false;
            // A null name becomes an empty key so the lookup does not throw; an unknown name
            // leaves attenuation null, and that voice plays without distance falloff or
            // spatialization.
            Attenuations.TryGetValue(attenuationName ?? "", out var attenuation);
            var handle = new CuePlayback { Action = action };
            var leaf = new Leaf
            {
                Clip = clip,
                Gain = Mathf.Clamp(gain, 0f, 2f),
                Pitch = Mathf.Clamp(pitch, 0.125f, 8f),
                Delay = 0f,
                Attenuation = attenuation,
                CrossFades = new List<JObject>()
            };
            // The voice is added before the handle is returned, so the handle is counted as active
            // as soon as this call completes.
            GetRunner().Add(leaf, position, false, handle);
            playback = handle;
            return true;
        }
        /// <summary>
        /// Plays the repair-start wave unless five or more of its voices are already live. The
        /// scene is synced first so voices from a replaced scene are not counted.
        /// </summary>
        internal static bool PlayRepairStart(Vector3 position)
        {
            _runner?.SyncScene();
            if ((_runner?.CountAction(RepairStartAction) ?? 0) >= 5) return false;
            // Base gain 0.7 is varied by ±5% and scaled by the mix volume.
            var gain = 0.7f * Range(0.95f, 1.05f) * FortniteAudio.MixVolume;
            // Converts a random offset of ±0.05 semitones to a pitch ratio; for example +0.05
            // gives 2^(0.05/12), about 1.0029.
            var pitch = Mathf.Pow(2f, Range(-0.05f, 0.05f) / 12f);
            return PlaySourceWaveTracked(
                RepairStartWave, position, gain, pitch, "Fort_Build_Wall_Att", RepairStartAction, out _);
        }

        internal const string RepairStartWave = "Fort_Build_RepairStart_mix";
        private const string RepairStartAction = "RepairStart";

        internal static void StopRepairStarts()
        {
            _runner?.ClearAction(RepairStartAction);
        }

        internal static UnityEngine.AudioSource[] RepairStartSources()
        {
            return _runner?.ActionSources(RepairStartAction) ?? Array.Empty<UnityEngine.AudioSource>();
        }

        internal const string WeakSpotSpawnAction = "WeakSpotSpawn";

        /// <summary>
        /// Goes through the full cue graph and attaches no handle, unlike the weak spot hit.
        /// </summary>
        internal static void PlayWeakSpotSpawn(Vector3 position)
        {
            Play(WeakSpotSpawnAction, position, FortniteAudio.MixVolume, 0f);
        }

        internal static bool PlayWeakSpot(Vector3 position, int level)
        {
            var group = "crit_impact_secondpassNew_";
            // For non-negative levels this cycles through clips 01–08; for example level 0 plays
            // "…01" and level 9 plays "…02".
            var number = 1 + level % 8;
            return PlaySourceWaveTracked(
                group + number.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
                position, 0.839f * FortniteAudio.MixVolume, 1f, "Fort_SoundCrack_Att", "WeakSpot", out _);
        }

        internal static void StopWeakSpots()
        {
            _runner?.ClearAction("WeakSpot");
            _runner?.ClearAction(WeakSpotSpawnAction);
        }

        internal static UnityEngine.AudioSource[] WeakSpotSources()
        {
            return _runner?.ActionSources("WeakSpot") ?? Array.Empty<UnityEngine.AudioSource>();
        }

        internal static UnityEngine.AudioSource[] WeakSpotSpawnSources()
        {
            return _runner?.ActionSources(WeakSpotSpawnAction) ?? Array.Empty<UnityEngine.AudioSource>();
        }

        /// <summary>
        /// Returns the sources currently playing the tree break action, or an empty array before
        /// any runner exists.
        /// </summary>
        internal static UnityEngine.AudioSource[] TreeBreakSources()
        {
            return _runner?.ActionSources("TreeBreakWood") ?? Array.Empty<UnityEngine.AudioSource>();
        }
        /// <summary>
        /// Merges every catalog into the shared tables in a fixed order: the main graph file, the
        /// older binding file only if the main file gave no cues, shared attenuation and curve
        /// assets, then each item bundle, then chest opening and chest damage files. Any exception
        /// stops loading at that point and is reported once as a warning, keeping whatever was
        /// already added.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            var bundle = Path.Combine(Path.GetDirectoryName(typeof(FortniteCuePlayer).Assembly.Location),
                "assets", "audio");
            var path = Path.Combine(bundle, "cues.json");
            try
            {
                if (File.Exists(path))
                {
                    var root = JObject.Parse(File.ReadAllText(path));
                    foreach (var graph in root["DeferredGraphs"]?.OfType<JObject>()
                                           ?? Enumerable.Empty<JObject>())
                        AddNormalizedCue(graph);
                }
                // The older format is used only as a fallback, so a present main catalog fully
                // replaces it.
                if (Cues.Count == 0)
                {
                    var legacy = Path.Combine(bundle, "source-audio-cue-bindings.json");
                    if (File.Exists(legacy))
                        foreach (var graph in JArray.Parse(File.ReadAllText(legacy))
                                     .OfType<JObject>())
                            AddRawCue(graph);
                }
                LoadReferenceAssets(Path.Combine(bundle, "attenuation.json"), Attenuations, "Attenuation");
                LoadReferenceAssets(Path.Combine(bundle, "curves.json"), Curves, "FloatCurve");
                foreach (var bundleName in new[] { "grappler-cues.json", "med-mist-cues.json", "slap-juice-cues.json", "healing-item-cues.json", "coconut-cues.json", "balloon-cues.json", "firework-flare-cues.json", "dynamite-cues.json", "torch-cues.json", "jetpack-cues.json", "warp-fungus-cues.json", "foraged-fruit-inventory-cues.json", "rocketpack-cues.json", "reboot-van-cues.json", "tree-break-cues.json" })
                {
                    var extension = Path.Combine(bundle, bundleName);
                    if (!File.Exists(extension)) continue;
                    var root = JObject.Parse(File.ReadAllText(extension));
                    // Each item bundle must declare Version 1; a mismatch throws, which the outer
                    // catch reports, and the remaining bundles are not loaded.
                    if ((int?)root["Version"] != 1) throw new InvalidDataException("Unsupported item sound catalog: " + bundleName);
                    foreach (var graph in root["DeferredGraphs"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        AddNormalizedCue(graph);
                    AddReferenceAssets(root["Attenuations"], Attenuations, "Attenuation");
                    AddReferenceAssets(root["Curves"], Curves, "FloatCurve");
                }
                var chestRoot = Path.Combine(bundle, "..", "chests");
                var chestOpening = Path.Combine(chestRoot, "opening-cues.json");
                if (File.Exists(chestOpening))
                {
                    var root = JObject.Parse(File.ReadAllText(chestOpening));
                    if ((int?)root["Version"] != 1)
                        throw new InvalidDataException("Unsupported original chest opening cue catalog");
                    foreach (var graph in root["DeferredGraphs"]?.OfType<JObject>()
                                         ?? Enumerable.Empty<JObject>())
                        if (IsChestOpening((string)graph["Action"])) AddNormalizedCue(graph);
                    LoadReferenceAssets(
                        Path.Combine(chestRoot, "opening-attenuation.json"), Attenuations, "Attenuation");
                }
                var chestDamage = Path.Combine(chestRoot, "damage-cues.json");
                if (File.Exists(chestDamage))
                {
                    var root = JObject.Parse(File.ReadAllText(chestDamage));
                    if ((int?)root["Version"] != 1) throw new InvalidDataException("Unsupported container damage cue catalog");
                    foreach (var graph in root["DeferredGraphs"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        AddNormalizedCue(graph);
                    AddReferenceAssets(root["Attenuations"], Attenuations, "Attenuation");
                }
            }
            catch (Exception ex)
            {
                Warn("catalog", "Source SoundCue catalog could not load: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts one catalog graph into a Cue. Actions outside the whitelist are skipped, nodes
        /// without a name are dropped, and a duplicate node name keeps the later node. The cue is
        /// registered only if its root names a node that exists.
        /// </summary>
        private static void AddNormalizedCue(JObject graph)
        {
            var action = (string)graph["Action"];
            if (!KnownAction(action)) return;
            var cue = new Cue { Action = action, Root = (string)graph["Root"], Volume = Float(graph, "Volume", 1f) };
            foreach (var node in graph["Nodes"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // Missing source properties become an empty object, so property reads later never
                // see a null node object.
                var properties = node["SourceProperties"] as JObject ?? new JObject();
                var n = new Node
                {
                    Name = (string)node["Name"],
                    Type = (string)node["Type"],
                    Properties = properties,
                    Clip = (string)node["Clip"],
                    Children = Children(properties, node["Children"] as JArray),
                    ClassGain = Float(node, "NormalizedClassGain", 1f)
                };
                if (!string.IsNullOrEmpty(n.Name)) cue.Nodes[n.Name] = n;
            }
            if (!string.IsNullOrEmpty(cue.Root) && cue.Nodes.ContainsKey(cue.Root))
                Cues[action] = cue;
        }

        /// <summary>
        /// Reads the older binding format, in which actions use snake-case names that map onto five
        /// pickaxe actions; any other name is ignored. The root and the cue volume come from the
        /// node typed "SoundCue".
        /// </summary>
        private static void AddRawCue(JObject graph)
        {
            var source = (string)graph["action"];
            var action = source == "pickaxe_swing" ? "PickaxeSwing" : source == "pickaxe_ready" ? "PickaxeEquip" : source == "pickaxe_wood_impact" ? "PickaxeImpactWood" : source == "pickaxe_rock_impact" ? "PickaxeImpactRock" : source == "pickaxe_metal_impact" ? "PickaxeImpactMetal" : null;
            if (action == null) return;
            var cue = new Cue { Action = action };
            foreach (var node in graph["graph"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var properties = node["Properties"] as JObject ?? new JObject();
                var ptr = properties["SoundWaveAssetPtr"] as JObject ?? properties["SoundWaveAsset"] as JObject;
                // A wave node may point at its clip through either a pointer or a direct asset
                // reference, and through either path field.
                var path = (string)ptr?["AssetPathName"] ?? (string)ptr?["ObjectPath"];
                var n = new Node
                {
                    Name = (string)node["Name"],
                    Type = (string)node["Type"],
                    Properties = properties,
                    Children = Children(properties, null),
                    Clip = string.IsNullOrEmpty(path) ? null : AssetName(path) + ".wav"
                };
                cue.Nodes[n.Name] = n;
                if (n.Type == "SoundCue")
                {
                    cue.Root = Reference(properties["FirstNode"]);
                    cue.Volume = Float(properties, "VolumeMultiplier", 1f);
                }
            }
            if (!string.IsNullOrEmpty(cue.Root) && cue.Nodes.ContainsKey(cue.Root))
                Cues[action] = cue;
        }

        /// <summary>
        /// Whitelist of actions this player accepts from any catalog; graphs for other names are
        /// skipped during load.
        /// </summary>
        private static bool KnownAction(string action)
        {
            return action == "PickaxeSwing" || action == "PickaxeEquip" || action == "PickaxeImpactWood" || action == "PickaxeImpactRock" || action == "PickaxeImpactMetal" || action == "BlueprintEquip" || action == "EditEnter" || action == "EditCell" || action == "EditCancel" || action == WeakSpotSpawnAction || action == "DoorOpen" || action == "DoorClose" ||
                   action == "DoorOpenBrick" || action == "DoorCloseBrick" ||
                   action == "DoorOpenMetal" || action == "DoorCloseMetal" || action == "BuildDestroyWood" || action == "BuildDestroyBrick" || action == "BuildDestroyMetal" || action == "TreeBreakWood" ||
                   IsChestOpening(action) || action == "ChestImpactWood" || action == "ChestBreakWood" ||
                   action == "ChestImpactMetal" || action == "ChestBreakMetal" ||
                   IsGrappler(action) || action == "MedMistDetonate" || action == "MedMistLoop" ||
                   action == "ChugJugDrink" || action == "ChugJugComplete" || action == "ChugJugEquip" || action == "MedKitApply" || action == "MedKitFinish" || action == "MedKitPickup" || action == "BandageApply" || action == "BandagePickup" || action == "SlapJuicePickup" || action == "SlapJuiceEquip" || action == "SlapJuiceImpact" || action == "SlapJuiceDrink" || action == "SlapJuiceDiscard" || action == "CoconutFall" || action == "CoconutImpact" || action == "CoconutEat" || action == "SlapBerryEat" || action == "BalloonAttach" || action == "BalloonPop" || action == "BalloonPuncture" || action == "FireworkFlareFire" || action == "FireworkFlareFireFirstPerson" || action == "DynamiteHeldFuse" || action == "DynamiteProjectileFuse" || action == "DynamiteWarning" || action == "DynamiteExplosion" || action == "TorchIgnition" || action == "TorchFireLoop" || action == "JetpackBoostStart" || action == "JetpackBoostStop" || action == "JetpackFuelOut" || action == "WarpFungusThrow" || action == "WarpFungusDepart" || action == "WarpFungusArrive" || action == "ForagedFruitPickup" || action == "ForagedFruitDrop" || action == "RocketpackFuse" || action == "RocketpackLaunch" || action == "RocketpackFlight" || action == "RocketpackFlightWind" || action == "RebootVanAmbient" || action == "RebootVanHologram";
        }
        private static bool IsChestOpening(string action)
        {
            return action == "ChestOpenGold" || action == "ChestOpenBlue" ||
                   action == "ChestOpenSupply" ||
                   action == "ChestOpenLlama";
        }
        private static bool IsGrappler(string action) { return action == "GrapplerFire" || action == "GrapplerFireFirstPerson" || action == "GrapplerImpact" || action == "GrapplerRescueImpact"; }
        /// <summary>
        /// Child references come from the node's ChildNodes property when present, otherwise from
        /// the catalog's Children array. Null entries become empty strings so each child keeps its
        /// index, which matches the input volume, weight and crossfade arrays.
        /// </summary>
        private static string[] Children(JObject properties, JArray fallback)
        {
            if (properties["ChildNodes"] is JArray a)
                return a.Select(Reference).ToArray();
            return fallback?.Select(v => v.Type == JTokenType.Null ? "" : (string)v).ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// A missing file is skipped quietly; a present file must contain a JSON array.
        /// </summary>
        private static void LoadReferenceAssets(string path, Dictionary<string, JObject> target, string property)
        {
            if (!File.Exists(path)) return;
            AddReferenceAssets(JArray.Parse(File.ReadAllText(path)), target, property);
        }

        /// <summary>
        /// Stores the object at Properties[property] under each asset's Name. Assets lacking that
        /// object or a name are skipped, and a repeated name replaces the earlier entry.
        /// </summary>
        private static void AddReferenceAssets(
            JToken assets, Dictionary<string, JObject> target, string property)
        {
            foreach (var asset in assets?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var name = (string)asset["Name"];
                if (!(asset["Properties"]?[property] is JObject value)) continue;
                if (!string.IsNullOrEmpty(name)) target[name] = value;
            }
        }
        /// <summary>
        /// Recursively flattens the graph below one node into leaves and returns an estimated
        /// duration in seconds for that branch, which concatenators and delays use for timing. Each
        /// node type adjusts a copied context (gain, pitch, delay, attenuation, crossfades,
        /// envelopes) before visiting its children, so sibling branches never see each other's
        /// changes.
        /// </summary>
        private static float Walk(Cue cue, string name, Context context, List<Leaf> leaves, HashSet<string> path, int depth)
        {
            if (string.IsNullOrEmpty(name)) return 0f;
            // Stops at depth 32, at 32 planned leaves, at an unknown node name, or when the name
            // is already on the current path (a cycle). Each case warns once and contributes
            // nothing.
            if (depth > 32 || leaves.Count >= 32 || !cue.Nodes.TryGetValue(name, out var node) || !path.Add(name))
            {
                Warn(cue.Action + ":" + name, "Source SoundCue branch was missing, recursive or excessive: " + cue.Action + "/" + name);
                return 0f;
            }
            try
            {
                switch (node.Type)
                {
                    case "SoundNodeWavePlayer":
                        // Only the bare file name is used for lookup; a wave node without a clip
                        // contributes no leaf.
                        var clipName = Path.GetFileNameWithoutExtension(node.Clip ?? "");
                        if (string.IsNullOrEmpty(clipName)) return 0f;
                        // With deferred loading the clip stays null and is resolved later by the
                        // prepared cue; otherwise a missing clip drops this leaf with a warning.
                        var clip = context.DeferWaveLoad ? null : FortniteAudio.Find(clipName);
                        if (!context.DeferWaveLoad && clip == null)
                        {
                            Warn("wave:" + clipName, "Source SoundCue wave unavailable: " + clipName);
                            return 0f;
                        }
                        // Accumulated pitch is clamped to 0.05–3 before it is stored.
                        var pitch = Mathf.Clamp(context.Pitch, 0.05f, 3f);
                        leaves.Add(new Leaf
                        {
                            ClipName = clipName,
                            Clip = clip,
                            Gain = context.Gain,
                            Pitch = pitch,
                            Delay = context.Delay,
                            Attenuation = context.Attenuation,
                            CrossFades = new List<JObject>(context.CrossFades),
                            VolumeEnvelope = context.VolumeEnvelope,
                            PitchEnvelope = context.PitchEnvelope,
                            Loop = Boolean(node.Properties, "bLooping", false)
                        });
                        // Duration is the clip length divided by pitch; for example, a 2 second
                        // clip at pitch 1.25 lasts 1.6 seconds. A deferred leaf reports 0.
                        return clip != null ? clip.length / pitch : 0f;

                    case "SoundNodeQualityLevel":
                    {
                        // Always takes the last non-empty child, whatever quality setting is
                        // active.
                        var child = node.Children.LastOrDefault(x => !string.IsNullOrEmpty(x));
                        return Walk(cue, child, context, leaves, path, depth + 1);
                    }

                    case "SoundNodeRandom":
                    {
                        var chosen = Choose(cue, node);
                        // A negative index means no child has positive weight, so the node plays
                        // nothing.
                        return chosen < 0 ? 0f : Walk(cue, node.Children[chosen], context, leaves, path, depth + 1);
                    }

                    case "SoundNodeModulator":
                    {
                        var child = context.Copy();
                        // Gain and pitch are each scaled by a random factor drawn once per visit,
                        // with defaults of 0.95–1.05; every child of this node shares the same
                        // draw.
                        child.Gain *= Range(Float(node.Properties, "VolumeMin", 0.95f), Float(node.Properties, "VolumeMax", 1.05f));
                        child.Pitch *= Range(Float(node.Properties, "PitchMin", 0.95f), Float(node.Properties, "PitchMax", 1.05f));
                        var maxima = 0f;
                        foreach (var next in node.Children) maxima = Mathf.Max(maxima, Walk(cue, next, child.Copy(), leaves, path, depth + 1));
                        return maxima;
                    }

                    case "SoundNodeModulatorContinuous":
                    {
                        // Only the torch fire loop may pass through this node type; it forwards
                        // its children unchanged, and any other cue drops the branch with a
                        // warning.
                        if (cue.Action != "TorchFireLoop")
                        {
                            Warn("node:" + node.Type, "Unsupported source SoundCue node skipped: " + node.Type);
                            return 0f;
                        }
                        var maxima = 0f;
                        foreach (var next in node.Children)
                            maxima = Mathf.Max(maxima, Walk(cue, next, context.Copy(), leaves, path, depth + 1));
                        return maxima;
                    }

                    case "SoundNodeEnveloper":
                    {
                        var child = context.Copy();
                        // Curve keys are sorted by time here once, because envelope evaluation
                        // assumes ascending order; a curve with no keys leaves any inherited
                        // envelope in place.
                        var volumeKeys = (JArray)node.Properties["VolumeCurve"]?["EditorCurveData"]?["Keys"];
                        if (volumeKeys?.Count > 0) child.VolumeEnvelope = volumeKeys.OfType<JObject>().OrderBy(key => Float(key, "Time", 0f)).ToArray();
                        var pitchKeys = (JArray)node.Properties["PitchCurve"]?["EditorCurveData"]?["Keys"];
                        if (pitchKeys?.Count > 0) child.PitchEnvelope = pitchKeys.OfType<JObject>().OrderBy(key => Float(key, "Time", 0f)).ToArray();
                        var maxima = 0f;
                        foreach (var next in node.Children) maxima = Mathf.Max(maxima, Walk(cue, next, child.Copy(), leaves, path, depth + 1));
                        return maxima;
                    }

                    case "SoundNodeAttenuation":
                    {
                        var child = context.Copy();
                        // An unresolved attenuation reference drops only this branch, not the
                        // whole cue.
                        if (!ApplyAttenuation(node.Properties, child)) return 0f;
                        var maxima = 0f;
                        foreach (var next in node.Children) maxima = Mathf.Max(maxima, Walk(cue, next, child.Copy(), leaves, path, depth + 1));
                        return maxima;
                    }

                    case "SoundNodeSoundClass":
                    {
                        var child = context.Copy();
                        // Applies the class gain prepared by the catalog, scaling every leaf below
                        // this node.
                        child.Gain *= node.ClassGain;
                        var maxima = 0f;
                        foreach (var next in node.Children) maxima = Mathf.Max(maxima, Walk(cue, next, child.Copy(), leaves, path, depth + 1));
                        return maxima;
                    }

                    case "SoundNodeConcatenator":
                    case "SoundNodeMixer":
                    case "SoundNodeDistanceCrossFade":
                    {
                        // Running start offset, used only by the concatenator so that each child
                        // starts after the previous child's estimated duration.
                        var offset = 0f;
                        var maxima = 0f;
                        for (var i = 0; i < node.Children.Length; i++)
                        {
                            var child = context.Copy();
                            // Missing or short input volume arrays give a factor of 1 to the extra
                            // children.
                            child.Gain *= ArrayFloat(node.Properties["InputVolume"] as JArray, i, 1f);
                            if (node.Type == "SoundNodeDistanceCrossFade" &&
                                node.Properties["CrossFadeInput"] is JArray fade)
                            {
                                // A crossfade child without a matching fade entry is skipped
                                // entirely instead of playing at full volume.
                                if (i >= fade.Count || !(fade[i] is JObject crossFadeData)) continue;
                                child.CrossFades.Add(crossFadeData);
                            }
                            // For example, children lasting 1.2 s and 0.8 s give the second child
                            // 1.2 s of extra delay, and the node returns 2.0 s; a mixer or
                            // crossfade returns the longest child, here 1.2 s.
                            if (node.Type == "SoundNodeConcatenator") child.Delay += offset;
                            var duration = Walk(cue, node.Children[i], child, leaves, path, depth + 1);
                            offset += duration;
                            maxima = Mathf.Max(maxima, duration);
                        }
                        return node.Type == "SoundNodeConcatenator" ? offset : maxima;
                    }

                    case "SoundNodeDelay":
                    {
                        var child = context.Copy();
                        // Delay is drawn uniformly between DelayMin and DelayMax and never goes
                        // below zero; every child shares the same draw.
                        var addedDelay = Mathf.Max(0f, Range(
                            Float(node.Properties, "DelayMin", 0f),
                            Float(node.Properties, "DelayMax", 0f)));
                        child.Delay += addedDelay;
                        var longest = 0f;
                        foreach (var next in node.Children)
                            longest = Mathf.Max(longest, Walk(cue, next, child.Copy(), leaves, path, depth + 1));
                        // The added delay counts toward the duration so that an enclosing
                        // concatenator starts the next child after it.
                        return addedDelay + longest;
                    }

                    default:
                        Warn("node:" + node.Type, "Unsupported source SoundCue node skipped: " + node.Type);
                        return 0f;
                }
            }
            finally
            {
                // The name leaves the path as the walk unwinds, so a node reached by two separate
                // branches is not mistaken for a cycle.
                path.Remove(name);
            }
        }

        /// <summary>
        /// Picks one child index by weight, returning -1 when nothing is selectable. By default a
        /// child drawn is excluded until every candidate has been drawn, and then the pool refills.
        /// For example, with weights [1, 3] and a draw of 0.5: remaining is 2, subtracting 1 leaves
        /// 1, subtracting 3 goes negative, so index 1 is chosen and the next call must return index
        /// 0.
        /// </summary>
        private static int Choose(Cue cue, Node node)
        {
            var candidates = new List<int>();
            var weights = node.Properties["Weights"] as JArray;
            var rotate = Boolean(node.Properties, "bRandomizeWithoutReplacement", true);
            var sequenceKey = cue.Action + ":" + node.Name;
            if (!UsedRandom.TryGetValue(sequenceKey, out var used)) UsedRandom[sequenceKey] = used = new HashSet<int>();
            for (var i = 0; i < node.Children.Length; i++)
                if (!string.IsNullOrEmpty(node.Children[i]) && ArrayFloat(weights, i, 1f) > 0f) candidates.Add(i);
            // Once every candidate has been used, the rotation restarts from a full pool.
            if (rotate && candidates.All(used.Contains)) used.Clear();
            var total = 0f;
            foreach (var i in candidates) if (!rotate || !used.Contains(i)) total += ArrayFloat(weights, i, 1f);
            if (total <= 0f) return -1;
            var remaining = Random.NextDouble() * total;
            foreach (var i in candidates)
            {
                if (rotate && used.Contains(i)) continue;
                remaining -= ArrayFloat(weights, i, 1f);
                if (remaining <= 0)
                {
                    if (rotate) used.Add(i);
                    return i;
                }
            }
            // Falls back to the last candidate when floating-point rounding leaves a small
            // positive remainder after the loop.
            var selected = candidates.Last();
            if (rotate) used.Add(selected);
            return selected;
        }

        /// <summary>
        /// Sets the context's attenuation from the node's properties and reports whether the branch
        /// may continue. An enabled inline override wins; no reference keeps any inherited
        /// attenuation; a reference to an unknown asset warns and returns false.
        /// </summary>
        private static bool ApplyAttenuation(JObject properties, Context context)
        {
            if (Boolean(properties, "bOverrideAttenuation", false) &&
                properties["AttenuationOverrides"] is JObject overrides)
            {
                context.Attenuation = overrides;
                return true;
            }
            var name = Reference(properties["AttenuationSettings"]);
            if (string.IsNullOrEmpty(name)) return true;
            if (Attenuations.TryGetValue(name, out var attenuation))
            {
                context.Attenuation = attenuation;
                return true;
            }
            Warn("attenuation:" + name, "Source attenuation asset is unavailable; branch skipped: " + name);
            return false;
        }

        /// <summary>
        /// Computes a voice's distance gain by multiplying the crossfade envelopes with the
        /// attenuation falloff and, optionally, a listener-focus factor. Unity distances in metres
        /// are multiplied by 100 to match the centimetre units in the data.
        /// </summary>
        private static float DistanceGain(
            JObject attenuation,
            List<JObject> fades,
            Vector3 source,
            Vector3 listener)
        {
            var distance = Vector3.Distance(source, listener) * 100f;
            var envelope = 1f;
            foreach (var fade in fades) envelope *= CrossFade(fade, distance);
            if (attenuation == null) return envelope;
            var gain = envelope;
            if (Boolean(attenuation, "bAttenuate", true))
            {
                var shape = (string)attenuation["AttenuationShape"] ?? "Sphere";
                // Only sphere-shaped attenuation is evaluated; any other shape silences the voice
                // with a warning.
                if (!shape.EndsWith("Sphere", StringComparison.Ordinal))
                {
                    Warn("shape:" + shape, "Unsupported source attenuation shape skipped: " + shape);
                    return 0f;
                }
                var inner = InnerRadius(attenuation);
                var limit = Mathf.Max(0.001f, Float(attenuation, "FalloffDistance", 3600f));
                // Distance beyond the inner radius, as a fraction of the falloff distance. For
                // example, inner 400, falloff 3600 and a listener 20 m away (2000 cm) give 0.444,
                // so linear yields 0.556 and logarithmic yields 1 − log10(5), about 0.301.
                var normalized = Mathf.Clamp01((distance - inner) / limit);
                var algorithm = (string)attenuation["DistanceAlgorithm"] ?? "Linear";
                if (algorithm.EndsWith("Custom", StringComparison.Ordinal))
                {
                    var curve = attenuation["CustomAttenuationCurve"] as JObject;
                    var curveName = Reference(curve?["ExternalCurve"]);
                    if (!string.IsNullOrEmpty(curveName))
                    {
                        // A named external curve must be in the loaded curve table; if it is
                        // missing, the voice is silenced instead of falling back to an inline
                        // curve.
                        if (!Curves.TryGetValue(curveName, out curve))
                        {
                            Warn("curve:" + curveName, "Source attenuation curve unavailable: " + curveName);
                            return 0f;
                        }
                    }
                    else curve = curve?["EditorCurveData"] as JObject;
                    if (curve == null) return 0f;
                    gain *= Mathf.Max(0f, EvaluateCurve(curve, normalized));
                }
                else if (algorithm.EndsWith("NaturalSound", StringComparison.Ordinal))
                {
                    // Decibel loss at maximum distance, clamped to −60–0 dB. With the default −60
                    // dB and a fraction of 0.444, gain is 10^(−60·0.444/20), about 0.046.
                    var silence = Mathf.Clamp(
                        Float(attenuation, "dBAttenuationAtMax", -60f), -60f, 0f);
                    var raw = Mathf.Max(0f, (distance - inner) / limit);
                    var mode = (string)attenuation["FalloffMode"] ?? "Continues";
                    // Past the falloff distance the sound is cut off when the loss is −60 dB or
                    // the falloff mode is silent; otherwise a hold mode keeps it at the maximum
                    // loss, and any other mode lets it keep dropping.
                    if (raw > 1f &&
                        (silence <= -60f || mode.EndsWith("Silent", StringComparison.Ordinal))) return 0f;
                    if (mode.EndsWith("Hold", StringComparison.Ordinal)) raw = Mathf.Min(raw, 1f);
                    gain *= Mathf.Pow(10f, silence * raw / 20f);
                }
                else if (algorithm.EndsWith("Logarithmic", StringComparison.Ordinal))
                    gain *= 1f - Mathf.Log10(1f + 9f * normalized);
                else if (algorithm.EndsWith("Linear", StringComparison.Ordinal))
                    gain *= 1f - normalized;
                else
                {
                    Warn("algorithm:" + algorithm, "Unsupported source attenuation algorithm skipped: " + algorithm);
                    return 0f;
                }
            }
            // Listener focus compares the camera's facing with the direction to the source. At the
            // focus azimuth or less the volume is full, and it blends toward
            // NonFocusVolumeAttenuation at the non-focus azimuth. For example, angles of 30 and
            // 60, an off-axis angle of 45 and attenuation 0.5 give a factor of 0.75.
            if (Boolean(attenuation, "bEnableListenerFocus", false) && MainCamera.instance != null && distance > 0.1f)
            {
                var offAxis = Vector3.Angle(MainCamera.instance.transform.forward, source - listener);
                var focus = Float(attenuation, "FocusAzimuth", 30f);
                var non = Float(attenuation, "NonFocusAzimuth", 60f);
                var amount = Mathf.InverseLerp(focus, Mathf.Max(focus + 0.01f, non), offAxis);
                gain *= Mathf.Lerp(1f, Float(attenuation, "NonFocusVolumeAttenuation", 1f), amount);
            }
            return gain;
        }

        /// <summary>
        /// Caches the low-pass parameters of one attenuation asset, so a filtered voice can compute
        /// its cutoff every frame without reading the JSON again.
        /// </summary>
        private readonly struct AirAbsorption
        {
            private readonly float _innerRadius;
            private readonly float _nearRadius;
            private readonly float _farRadius;
            private readonly float _nearFrequency;
            private readonly float _farFrequency;
            private readonly bool _logFrequency;

            internal AirAbsorption(JObject attenuation)
            {
                _innerRadius = InnerRadius(attenuation);
                _nearRadius = Float(attenuation, "LPFRadiusMin", 3000f);
                // The far radius is kept above the near radius so the interpolation below never
                // divides by zero.
                _farRadius = Mathf.Max(
                    _nearRadius + 0.01f, Float(attenuation, "LPFRadiusMax", 6000f));
                _logFrequency = Boolean(attenuation, "bEnableLogFrequencyScaling", false);
                _nearFrequency = Float(attenuation, "LPFFrequencyAtMin", 20000f);
                _farFrequency = Float(attenuation, "LPFFrequencyAtMax", 20000f);
                // With log scaling the cutoff is interpolated in log space and converted back with
                // Exp, giving an even change in perceived pitch over distance.
                if (_logFrequency)
                {
                    _nearFrequency = Mathf.Log(Mathf.Max(0.001f, _nearFrequency));
                    _farFrequency = Mathf.Log(Mathf.Max(0.001f, _farFrequency));
                }
            }

            /// <summary>
            /// For example, inner radius 400, near 3000, far 6000 and frequencies 20000 to 2000 Hz
            /// give, at 5000 cm, an amount of 0.533 and a cutoff of about 10400 Hz. The result is
            /// clamped to 10–22000 Hz.
            /// </summary>
            internal float Cutoff(float listenerDistanceCm)
            {
                var measured = Mathf.Max(0f, listenerDistanceCm - _innerRadius);
                var amount = Mathf.InverseLerp(_nearRadius, _farRadius, measured);
                var frequency = Mathf.Lerp(_nearFrequency, _farFrequency, amount);
                return Mathf.Clamp(
                    _logFrequency ? Mathf.Exp(frequency) : frequency, 10f, 22000f);
            }
        }

        /// <summary>
        /// The inner radius is the X extent of the attenuation shape, with a default of 400.
        /// </summary>
        private static float InnerRadius(JObject attenuation)
        {
            return Float(attenuation["AttenuationShapeExtents"] as JObject, "X", 400f);
        }

        /// <summary>
        /// Multiplies a fade-in ramp, a fade-out ramp and the entry volume. A zero-length ramp acts
        /// as a hard step at its distance. For example, fade in 0–500, fade out 1000–1500 and a
        /// distance of 1250 give 1 × 0.5.
        /// </summary>
        private static float CrossFade(JObject fade, float distance)
        {
            var inStart = Float(fade, "FadeInDistanceStart", 0f);
            var inEnd = Float(fade, "FadeInDistanceEnd", 0f);
            var outStart = Float(fade, "FadeOutDistanceStart", 0f);
            var outEnd = Float(fade, "FadeOutDistanceEnd", 0f);
            var fadeIn = inEnd > inStart ? Mathf.Clamp01((distance - inStart) / (inEnd - inStart)) : distance >= inStart ? 1f : 0f;
            var fadeOut = outEnd > outStart ? 1f - Mathf.Clamp01((distance - outStart) / (outEnd - outStart)) : distance <= outEnd ? 1f : 0f;
            return fadeIn * fadeOut * Float(fade, "Volume", 1f);
        }

        /// <summary>
        /// A curve without keys returns 0 every time and is not cached, which silences a
        /// custom-attenuated voice.
        /// </summary>
        private static float EvaluateCurve(JObject curve, float time)
        {
            // The curve JSON and its decoded key array are process constant. Preserve
            // the original key sorting while avoiding repeated LINQ allocation for every
            // distance-attenuated child in continuous movement actions.
            if (!OrderedAttenuationKeys.TryGetValue(curve, out var ordered))
            {
                if (!(curve["Keys"] is JArray keys) || keys.Count == 0) return 0f;
                ordered = keys.OfType<JObject>().OrderBy(k => Float(k, "Time", 0f)).ToArray();
                OrderedAttenuationKeys.Add(curve, ordered);
            }
            return EvaluateCurve(ordered, time);
        }

        /// <summary>
        /// Evaluates sorted curve keys at a time. Times before the first key return its value and
        /// times after the last key return the last value. In between, the segment's start key
        /// selects constant, cubic Hermite with tangents scaled by the segment length, or, for any
        /// other mode, linear interpolation.
        /// </summary>
        private static float EvaluateCurve(JObject[] ordered, float time)
        {
            if (ordered.Length == 0) return 0f;
            if (time <= Float(ordered[0], "Time", 0f)) return Float(ordered[0], "Value", 0f);
            for (var i = 1; i < ordered.Length; i++)
            {
                var a = ordered[i - 1];
                var b = ordered[i];
                var ta = Float(a, "Time", 0f);
                var tb = Float(b, "Time", 0f);
                // Zero-length segments where two keys share a time are skipped, so the division
                // below never divides by zero.
                if (time > tb || tb <= ta) continue;
                var amount = Mathf.Clamp01((time - ta) / (tb - ta));
                var va = Float(a, "Value", 0f);
                var vb = Float(b, "Value", 0f);
                var mode = (string)a["InterpMode"] ?? "RCIM_Linear";
                if (mode.EndsWith("Constant", StringComparison.Ordinal)) return va;
                if (!mode.EndsWith("Cubic", StringComparison.Ordinal)) return Mathf.LerpUnclamped(va, vb, amount);
                var dt = tb - ta;
                var t2 = amount * amount;
                var t3 = t2 * amount;
                return (2f * t3 - 3f * t2 + 1f) * va
                       + (t3 - 2f * t2 + amount) * Float(a, "LeaveTangent", 0f) * dt
                       + (-2f * t3 + 3f * t2) * vb
                       + (t3 - t2) * Float(b, "ArriveTangent", 0f) * dt;
            }
            return Float(ordered[ordered.Length - 1], "Value", 0f);
        }

        /// <summary>
        /// Follows the local character's head when there is one, otherwise the camera.
        /// </summary>
        private static Vector3 SourcePosition()
        {
            return Character.localCharacter != null ? Character.localCharacter.Head : ListenerPosition();
        }
        private static Vector3 ListenerPosition()
        {
            // Without a camera, the world origin stands in as the listener.
            return MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Reduces a reference token to a bare name. A quoted class'path' wrapper is stripped, then
        /// the text after the last colon is kept if there is one, otherwise the asset name. For
        /// example, "Type'/A/B/Cue.Cue:Node_3'" gives "Node_3".
        /// </summary>
        private static string Reference(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return "";
            var raw = value.Type == JTokenType.String
                ? (string)value
                : (string)value["ObjectName"] ?? (string)value["AssetPathName"] ??
                  (string)value["ObjectPath"];
            if (string.IsNullOrEmpty(raw)) return "";
            var quote = raw.IndexOf('\'');
            if (quote >= 0) raw = raw.Substring(quote + 1).TrimEnd('\'');
            var colon = raw.LastIndexOf(':');
            return colon >= 0 ? raw.Substring(colon + 1) : AssetName(raw);
        }
        /// <summary>
        /// For example, "/A/B/Foo.Foo" loses the text after the dot and the directory, giving
        /// "Foo".
        /// </summary>
        private static string AssetName(string path)
        {
            var dot = path.LastIndexOf('.');
            if (dot >= 0) path = path.Substring(0, dot);
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }
        /// <summary>
        /// Returns the fallback for a missing object, a missing key, a value that can't be
        /// converted, NaN or infinity.
        /// </summary>
        private static float Float(JObject value, string key, float fallback)
        {
            try { var v = (float?)value?[key] ?? fallback; return Finite(v) ? v : fallback; } catch { return fallback; }
        }

        private static bool Boolean(JObject value, string key, bool fallback)
        {
            try { return (bool?)value?[key] ?? fallback; } catch { return fallback; }
        }
        /// <summary>
        /// An index past the end of the array, or a value that can't be converted, gives the
        /// fallback.
        /// </summary>
        private static float ArrayFloat(JArray array, int i, float fallback)
        {
            try { return array != null && i < array.Count ? (float)array[i] : fallback; } catch { return fallback; }
        }
        /// <summary>
        /// Bounds given in reverse order are swapped, so malformed data still yields a value in
        /// range.
        /// </summary>
        private static float Range(float min, float max)
        {
            if (max < min) { var t = max; max = min; min = t; }
            return Mathf.Lerp(min, max, (float)Random.NextDouble());
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static void Warn(string key, string message)
        {
            if (Warnings.Add(key)) Debug.LogWarning("PEAK source audio: " + message);
        }

        /// <summary>
        /// Stops and destroys every voice and empties all shared tables, so the next call reloads
        /// the catalogs from disk and starts random rotations and warnings afresh.
        /// </summary>
        public static void Release()
        {
            if (_runner != null)
            {
                _runner.Clear();
                UnityEngine.Object.Destroy(_runner.gameObject);
            }
            _runner = null;
            Cues.Clear();
            Attenuations.Clear();
            Curves.Clear();
            OrderedAttenuationKeys.Clear();
            UsedRandom.Clear();
            Warnings.Clear();
            _loaded = false;
        }

        internal static UnityEngine.AudioSource[] PlaybackSources(CuePlayback playback)
        {
            return _runner == null ? Array.Empty<UnityEngine.AudioSource>() : _runner.Sources(playback);
        }

        /// <summary>
        /// Groups the voices started by one call. The runner reads its gain, modulation and fade
        /// fields each frame. Stop is final, and Active turns false once it is stopped or its voice
        /// count reaches zero.
        /// </summary>
        internal sealed class CuePlayback
        {
            internal string Action;
            internal float Gain = 1f;
            /// <summary>
            /// Incremented by the runner's Add and decremented by its Remove, never below zero.
            /// </summary>
            internal int ActiveVoices;
            internal bool Stopped;
            internal void SetGain(float gain)
            {
                // Volume options are the single user-level mix buses.  Scaling
                // again here would make Settings controls the square of their
                // source-mix values.
                Gain = Mathf.Clamp01(gain);
                if (_runner != null) _runner.RefreshPlayback(this);
            }
            internal bool HasModulation { get; private set; }
            internal float ModulationGain { get; private set; } = 1f;
            internal float ModulationPitch { get; private set; } = 1f;
            internal double FadeInStarted { get; private set; }
            internal double FadeInEnds { get; private set; }
            /// <summary>
            /// Once set, modulation stays on and replaces the voice pitch with envelope pitch ×
            /// modulation pitch each frame.
            /// </summary>
            internal void SetModulation(float gain, float pitch)
            {
                HasModulation = true;
                ModulationGain = gain;
                ModulationPitch = pitch;
                if (_runner != null) _runner.RefreshPlayback(this);
            }
            /// <summary>
            /// Fade-in is measured on the audio DSP clock and scales gain from 0 to 1 over the
            /// duration.
            /// </summary>
            internal void BeginFadeIn(float duration)
            {
                FadeInStarted = AudioSettings.dspTime;
                FadeInEnds = FadeInStarted + duration;
            }
            internal Transform Anchor { get; private set; }
            internal double FadeStarted { get; private set; }
            internal double FadeEnds { get; private set; }
            /// <summary>
            /// With an anchor set, its position replaces the voice positions each frame.
            /// </summary>
            internal void Attach(Transform anchor) { Anchor = anchor; }
            /// <summary>
            /// A duration of zero or less stops the playback at once. Otherwise gain ramps to zero,
            /// and the runner removes the voices when the fade end time passes.
            /// </summary>
            internal void FadeOut(float duration)
            {
                if (duration <= 0f) { Stop(); return; }
                FadeStarted = AudioSettings.dspTime;
                FadeEnds = FadeStarted + duration;
            }
            internal bool Active { get { return !Stopped && ActiveVoices > 0; } }
            internal void Stop()
            {
                if (Stopped) return;
                Stopped = true;
                if (_runner != null) _runner.Cancel(this);
            }
        }

        /// <summary>
        /// Owns the live voices, updates them every frame, and keeps small pools of reusable
        /// sources for equipment sounds. All voices are removed when the active scene changes or
        /// the component is destroyed.
        /// </summary>
        public sealed class CueRunner : MonoBehaviour
        {
            private sealed class Voice
            {
                public AudioSource Source;
                public AudioLowPassFilter LowPass;
                /// <summary>
                /// Set only for voices whose attenuation enables low-pass filtering.
                /// </summary>
                public AirAbsorption Absorption;
                public Leaf Leaf;
                public Vector3 Position;
                public bool Follow;
                /// <summary>
                /// The idle pool this voice's source returns to on removal; null for any voice that
                /// isn't an equipment sound.
                /// </summary>
                public Stack<(AudioSource, AudioLowPassFilter)> IdleCache;
                /// <summary>
                /// Start and End are audio DSP times; End is infinite for looping voices.
                /// </summary>
                public double Start;
                public double End;
                public CuePlayback Playback;
            }

            private readonly List<Voice> _voices = new List<Voice>();
            /// <summary>
            /// Sources reserved per action by ReserveFirstVoice; each is consumed by that action's
            /// next Add.
            /// </summary>
            private readonly Dictionary<string, AudioSource> _prepared =
                new Dictionary<string, AudioSource>(StringComparer.Ordinal);
            // Two saturate normal Blueprint switching.
            private const int MaximumIdleEquipSourcesPerType = 2;
            private readonly Stack<(AudioSource source, AudioLowPassFilter low)> _idleDryEquipSources =
                new Stack<(AudioSource source, AudioLowPassFilter low)>(MaximumIdleEquipSourcesPerType);
            private readonly Stack<(AudioSource source, AudioLowPassFilter low)> _idleFilteredEquipSources =
                new Stack<(AudioSource source, AudioLowPassFilter low)>(MaximumIdleEquipSourcesPerType);
            /// <summary>
            /// A constant curve shared by every source, so Unity's own distance rolloff leaves
            /// volume unchanged and DistanceGain alone sets the falloff.
            /// </summary>
            private AnimationCurve _unitRolloff;
            private int _sceneHandle;

            private void Awake()
            {
                _sceneHandle = (int)SceneManager.GetActiveScene().handle;
                SceneManager.activeSceneChanged += OnActiveSceneChanged;
            }

            private void OnActiveSceneChanged(Scene previous, Scene current)
            {
                // A scene rebuild can replace the character objects and spatial
                // curves referenced by live source-SoundCue voices.
                SyncScene();
            }

            /// <summary>
            /// Compares the active scene handle with the stored one; on a change, every voice is
            /// stopped and the idle pools are destroyed.
            /// </summary>
            internal void SyncScene()
            {
                var handle = (int)SceneManager.GetActiveScene().handle;
                if (handle == _sceneHandle) return;
                _sceneHandle = handle;
                Clear();
            }

            internal void RefreshPlayback(FortniteCuePlayer.CuePlayback playback)
            {
                foreach (var voice in _voices)
                    if (ReferenceEquals(voice.Playback, playback) && voice.Source != null)
                        UpdateVoice(voice, false);
            }

            internal AudioSource[] Sources(FortniteCuePlayer.CuePlayback playback)
            {
                return _voices.Where(v => ReferenceEquals(v.Playback, playback) && v.Source != null)
                    .Select(v => v.Source).ToArray();
            }

            /// <summary>
            /// Voices whose source was destroyed externally are not counted.
            /// </summary>
            internal int CountAction(string action)
            {
                return _voices.Count(voice =>
                    voice.Playback?.Action == action && voice.Source != null);
            }

            internal AudioSource[] ActionSources(string action)
            {
                return _voices.Where(voice =>
                    voice.Playback?.Action == action && voice.Source != null).Select(voice => voice.Source).ToArray();
            }

            internal void ClearAction(string action)
            {
                for (var i = _voices.Count - 1; i >= 0; i--)
                    if (_voices[i].Playback?.Action == action) Remove(i);
            }

            /// <summary>
            /// Voices are kept in start order, so the distinct handles come out oldest first.
            /// Stopping while i ≤ count − limit leaves limit − 1 active; for example, a limit of 2
            /// with 3 active stops two, and the new playback makes two again.
            /// </summary>
            internal void EnforceStopOldest(string action, int limit)
            {
                var playbacks = _voices
                    .Where(v => v.Playback != null && v.Playback.Action == action &&
                                v.Playback.Active)
                    .Select(v => v.Playback).Distinct().ToArray();
                for (var i = 0; i <= playbacks.Length - limit; i++) playbacks[i].Stop();
            }

            internal void ReserveFirstVoice(string action)
            {
                if (_prepared.ContainsKey(action)) return;
                var source = CreateSource();
                PeakAudioRouting.TryRouteSfx(source);
                _prepared.Add(action, source);
            }

            private AudioSource CreateSource()
            {
                var go = new GameObject("Source cue voice");
                go.transform.SetParent(transform, false);
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Interface motion must not transpose if the mutable camera
                // Doppler option changes on a later world-audio session.
                source.dopplerLevel = 0f;
                // Zero minimum and a large maximum distance keep the neutral custom curve in
                // effect over any playable range.
                source.rolloffMode = AudioRolloffMode.Custom;
                _unitRolloff ??= AnimationCurve.Constant(0f, 1f, 1f);
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _unitRolloff);
                source.minDistance = 0f;
                source.maxDistance = 10000f;
                return source;
            }

            internal void Add(
                Leaf leaf,
                Vector3 position,
                bool follow,
                CuePlayback playback = null)
            {
                // The profiling sample is enabled only for destruction actions while the lab
                // profile is active.
                using var collapseSample = new LabIslandProfile.CollapseSample(
                    LabIslandProfile.CollapseStep.AudioVoice,
                    LabIslandProfile.Active != null &&
                    FortniteCuePlayer.IsDestructionAction(playback?.Action));
                while (_voices.Count >= MaximumVoices) Remove(0, false);
                var filtered = leaf.Attenuation != null &&
                    Boolean(leaf.Attenuation, "bAttenuateWithLPF", false);
                // Only one-shot equipment sounds use pooled sources; filtered and unfiltered ones
                // use separate pools, so a pooled filter is always present when it is needed.
                var cacheEquipment = !leaf.Loop && playback?.Action is
                    "BlueprintEquip" or "PickaxeEquip";
                var reusable = cacheEquipment
                    ? filtered ? _idleFilteredEquipSources : _idleDryEquipSources
                    : null;
                AudioSource source = null;
                AudioLowPassFilter filter = null;
                // The exact source switching asset preloads one first voice while
                // the loading screen is open. Use it exactly once; all later
                // switches reuse the bounded runtime equipment cache below.
                var action = playback?.Action;
                if (action != null && _prepared.TryGetValue(action, out source))
                    _prepared.Remove(action);
                // Popping skips pooled entries whose source was destroyed, since Unity compares
                // destroyed objects as equal to null.
                while (source == null && reusable is { Count: > 0 })
                    (source, filter) = reusable.Pop();
                if (source == null) source = CreateSource();
                var go = source.gameObject;
                go.name = "Source cue voice " + leaf.Clip.name;
                go.transform.position = position;
                source.clip = leaf.Clip;
                // The initial pitch includes the pitch envelope's value at time zero.
                source.pitch = EnvelopePitch(leaf, 0f);
                source.loop = leaf.Loop;
                var voice = new Voice
                {
                    Source = source,
                    Leaf = leaf,
                    Position = position,
                    Follow = follow,
                    Playback = playback,
                    IdleCache = reusable,
                    Start = AudioSettings.dspTime + leaf.Delay
                };
                // With a pitch envelope the real playback speed varies, so End assumes the slowest
                // allowed pitch, and Update also removes such voices once the source stops. For
                // example, a 2 s clip at fixed pitch 1.25 ends 1.7 s after start.
                var slowestPitch = leaf.PitchEnvelope?.Length > 1 ? 0.05f : source.pitch;
                voice.End = leaf.Loop ? double.PositiveInfinity :
                    voice.Start + leaf.Clip.length / slowestPitch + 0.1;
                if (filtered)
                {
                    voice.LowPass = filter != null ? filter : go.AddComponent<AudioLowPassFilter>();
                    voice.Absorption = new AirAbsorption(leaf.Attenuation);
                }
                _voices.Add(voice);
                if (playback != null) playback.ActiveVoices++;
                // Volume, position and filter are set before playback starts, so the first audible
                // sample already has the correct gain.
                UpdateVoice(voice, true);
                // Delayed leaves are scheduled on the DSP clock, matching the Start time that
                // envelopes and fades are measured from.
                if (leaf.Delay > 0.001f) source.PlayScheduled(AudioSettings.dspTime + leaf.Delay);
                else source.Play();
            }

            private void Update()
            {
                // Iterates backwards because Remove shifts the later elements of the list.
                for (var i = _voices.Count - 1; i >= 0; i--)
                {
                    var voice = _voices[i];
                    var playback = voice.Playback;
                    var now = AudioSettings.dspTime;
                    // A voice is removed when its source is gone, its playback is stopped, its end
                    // time has passed, its fade-out is complete, or it is a one-shot with a pitch
                    // envelope that has stopped playing after a 0.1 s grace period.
                    if (voice.Source == null || playback != null && playback.Stopped || now >= voice.End ||
                        playback != null && playback.FadeEnds > 0 && now >= playback.FadeEnds ||
                        !voice.Leaf.Loop && voice.Leaf.PitchEnvelope?.Length > 1 && now > voice.Start + 0.1 && !voice.Source.isPlaying)
                        Remove(i);
                    else UpdateVoice(_voices[i]);
                }
            }

            /// <summary>
            /// Combines the base pitch with the pitch envelope's value at the elapsed time, clamped
            /// to 0.05–3.
            /// </summary>
            private static float EnvelopePitch(Leaf leaf, float elapsed)
            {
                return Mathf.Clamp(leaf.Pitch *
                                   (leaf.PitchEnvelope != null ? EvaluateCurve(leaf.PitchEnvelope, elapsed) : 1f),
                    0.05f, 3f);
            }

            /// <summary>
            /// Recomputes one voice's volume, pitch, position, spatial blend and low-pass cutoff
            /// from its leaf, its playback handle and the current character and camera positions.
            /// </summary>
            private static void UpdateVoice(
                Voice voice,
                bool beforePlayback = false)
            {
                if (!PeakAudioRouting.TryRouteSfx(voice.Source))
                {
                    // No retained capture exists during menus or setup: keep an
                    // existing source silent until the mandatory first world
                    // profile, while a voice started before that point remains
                    // eligible rather than being discarded permanently.
                    voice.Source.volume = 0f;
                    // Pooled equipment voices with a filter still get a cutoff before playing, so
                    // the filter matches the current distance when routing later succeeds.
                    if (beforePlayback && voice.IdleCache != null && voice.LowPass != null)
                        ApplyLowPass(
                            voice,
                            voice.Follow ? SourcePosition() : voice.Position,
                            ListenerPosition());
                    return;
                }
                var playback = voice.Playback;
                if (playback?.Anchor != null) voice.Position = playback.Anchor.position;
                var source = voice.Follow ? SourcePosition() : voice.Position;
                var listener = ListenerPosition();
                voice.Source.transform.position = source;
                // Every frame reapplies the distance gain, because the source or the listener may
                // have moved.
                var gain = FortniteCuePlayer.DistanceGain(voice.Leaf.Attenuation, voice.Leaf.CrossFades, source, listener);
                if (voice.Leaf.VolumeEnvelope != null || voice.Leaf.PitchEnvelope?.Length > 1)
                {
                    var elapsed = Mathf.Max(0f, (float)(AudioSettings.dspTime - voice.Start));
                    if (voice.Leaf.VolumeEnvelope != null) gain *= EvaluateCurve(voice.Leaf.VolumeEnvelope, elapsed);
                    if (voice.Leaf.PitchEnvelope?.Length > 1) voice.Source.pitch = EnvelopePitch(voice.Leaf, elapsed);
                }
                if (playback?.HasModulation == true)
                {
                    gain *= playback.ModulationGain;
                    var elapsed = Mathf.Max(0f, (float)(AudioSettings.dspTime - voice.Start));
                    // Modulation pitch replaces any envelope-only pitch set above, and also
                    // applies to voices without an envelope.
                    voice.Source.pitch = Mathf.Clamp(
                        EnvelopePitch(voice.Leaf, elapsed) * playback.ModulationPitch, 0.05f, 3f);
                }
                if (playback != null && playback.FadeInEnds > 0)
                    gain *= Mathf.Clamp01((float)((AudioSettings.dspTime - playback.FadeInStarted) / (playback.FadeInEnds - playback.FadeInStarted)));
                if (playback != null && playback.FadeEnds > 0)
                    gain *= Mathf.Clamp01((float)((playback.FadeEnds - AudioSettings.dspTime) / (playback.FadeEnds - playback.FadeStarted)));
                // Final volume is leaf gain × distance and envelope gain × modulation and fades ×
                // handle gain, clamped to 0–1. For example, 0.9 × 0.5 × 0.8 gives 0.36.
                voice.Source.volume = Mathf.Clamp01(
                    voice.Leaf.Gain * gain * (playback?.Gain ?? 1f));
                // Only attenuated voices with spatialization enabled, which is the default, are
                // panned in 3D; all others play as 2D.
                voice.Source.spatialBlend = voice.Leaf.Attenuation != null &&
                    Boolean(voice.Leaf.Attenuation, "bSpatialize", true) ? 1f : 0f;
                if (voice.LowPass != null) ApplyLowPass(voice, source, listener);
            }

            private static void ApplyLowPass(Voice voice, Vector3 source, Vector3 listener)
            {
                voice.LowPass.cutoffFrequency = voice.Absorption.Cutoff(
                    Vector3.Distance(source, listener) * 100f);
            }

            /// <summary>
            /// Stops a voice's source and either returns it to its pool or destroys it. Pooling
            /// requires that caching is allowed, that the voice has a pool and that the pool holds
            /// fewer than two sources. The handle's voice count is decremented either way.
            /// </summary>
            private void Remove(int i, bool cacheSource = true)
            {
                var voice = _voices[i];
                if (voice.Source != null)
                {
                    voice.Source.Stop();
                    var cache = voice.IdleCache;
                    if (cacheSource && cache != null && cache.Count < MaximumIdleEquipSourcesPerType)
                    {
                        // The clip is released so a pooled source does not keep the asset
                        // referenced.
                        voice.Source.clip = null;
                        voice.Source.gameObject.name = "Source cue voice";
                        // Reuse the owned source and optional filter rather than
                        // creating another Unity AudioSource for the next switch.
                        cache.Push((voice.Source, voice.LowPass));
                    }
                    else Destroy(voice.Source.gameObject);
                }
                if (voice.Playback != null) voice.Playback.ActiveVoices = Math.Max(0, voice.Playback.ActiveVoices - 1);
                _voices.RemoveAt(i);
            }

            /// <summary>
            /// Removes every voice belonging to one handle; called by CuePlayback.Stop.
            /// </summary>
            internal void Cancel(FortniteCuePlayer.CuePlayback playback)
            {
                for (var i = _voices.Count - 1; i >= 0; i--)
                    if (ReferenceEquals(_voices[i].Playback, playback)) Remove(i);
            }

            /// <summary>
            /// Voices are removed without pooling, and the pools are emptied, so no source survives
            /// a scene change or teardown.
            /// </summary>
            internal void Clear()
            {
                while (_voices.Count > 0) Remove(_voices.Count - 1, false);
                // Do not keep retained equipment sources across live-scene
                // teardown. Menu and lab rebuilding must start from a clean set.
                ClearIdleSources(_idleDryEquipSources);
                ClearIdleSources(_idleFilteredEquipSources);
            }

            private static void ClearIdleSources(
                Stack<(AudioSource source, AudioLowPassFilter low)> cache)
            {
                while (cache.Count != 0)
                {
                    var source = cache.Pop().source;
                    if (source != null) Destroy(source.gameObject);
                }
            }

            private void OnDestroy()
            {
                // Unsubscribes first so the static scene event does not keep calling a destroyed
                // component.
                SceneManager.activeSceneChanged -= OnActiveSceneChanged;
                Clear();
            }
        }

        /// <summary>
        /// One clip to play, with everything the runner needs: gain, pitch and delay already
        /// accumulated along the graph path, plus the attenuation, crossfades and envelopes in
        /// force at that leaf.
        /// </summary>
        internal sealed class Leaf
        {
            /// <summary>
            /// Bare clip name kept so a prepared cue can load the clip later; Clip stays null until
            /// then.
            /// </summary>
            public string ClipName;
            public AudioClip Clip;
            public float Gain;
            public float Pitch;
            public float Delay;
            public bool Loop;
            public JObject Attenuation;
            /// <summary>
            /// Every crossfade entry met on the path to this leaf; DistanceGain multiplies their
            /// results together.
            /// </summary>
            public List<JObject> CrossFades;
            public JObject[] VolumeEnvelope;
            public JObject[] PitchEnvelope;
        }

        /// <summary>
        /// One action's graph: nodes by name, the root where walks start, and a volume applied to
        /// the root gain.
        /// </summary>
        private sealed class Cue
        {
            public string Action;
            public string Root;
            public float Volume = 1f;
            /// <summary>
            /// Node names are matched case-sensitively, unlike action names.
            /// </summary>
            public readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        }

        private sealed class Node
        {
            public string Name;
            public string Type;
            /// <summary>
            /// Clip is set only for wave-player nodes.
            /// </summary>
            public string Clip;
            /// <summary>
            /// Child names in input order; empty entries keep the positions that weights, volumes
            /// and fades are indexed by.
            /// </summary>
            public string[] Children;
            public JObject Properties;
            public float ClassGain = 1f;
        }

        /// <summary>
        /// State carried down one branch of a walk. Each node copies it before changing anything,
        /// so siblings start from the same parent values.
        /// </summary>
        private sealed class Context
        {
            public float Gain;
            public float Pitch;
            public float Delay;
            public bool DeferWaveLoad;
            public JObject Attenuation;
            public List<JObject> CrossFades = new List<JObject>();
            public JObject[] VolumeEnvelope;
            public JObject[] PitchEnvelope;
            /// <summary>
            /// The crossfade list is duplicated because branches append to it; the envelope arrays
            /// and attenuation object are shared, since no branch modifies them.
            /// </summary>
            public Context Copy()
            {
                return new Context
                {
                    Gain = Gain,
                    Pitch = Pitch,
                    Delay = Delay,
                    DeferWaveLoad = DeferWaveLoad,
                    Attenuation = Attenuation,
                    CrossFades = new List<JObject>(CrossFades),
                    VolumeEnvelope = VolumeEnvelope,
                    PitchEnvelope = PitchEnvelope
                };
            }
        }
    }
}
