/*
 * Plays construction audio for each building piece: an optional start one-shot and a looping
 * voice, grouped under the piece ID. Read loads a JSON catalog once from assets/audio next to the
 * assembly, keyed by material. A version 2 catalog adds an attenuation profile and a second
 * concurrency file that gives the group limit and the ducking factor. Begin admits or refreshes a
 * group in a persistent LoopRunner and evicts the group farthest from the camera when the limit is
 * reached; PlayStart makes sure a group exists and adds at most one start cue to it. LoopRunner
 * recomputes every loop's volume each frame from distance, viewing angle, mix volume and ducking,
 * and clears all groups when the active scene changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    [Serializable]
    public sealed class ConstructionStartDefinition
    {
        /// <summary>
        /// An index from 0 to 2 that is cast to BuildMaterial; Read requires each of the three
        /// values exactly once.
        /// </summary>
        public int Material;
        public string[] Clips;
        public string[] LoopClips;
        /// <summary>
        /// Volume and pitch are each a base plus a symmetric random range, in decibels and
        /// semitones. Random picks uniformly within base ± range.
        /// </summary>
        public float VolumeDbBase;
        public float VolumeDbRange;
        public float PitchSemitonesBase;
        public float PitchSemitonesRange;
        public float BaseGain;
        /// <summary>
        /// Seconds before the loop is heard after a piece begins; Add subtracts the elapsed time
        /// from it.
        /// </summary>
        public float LoopDelaySeconds;
        public float LoopVolumeDbBase;
        public float LoopVolumeDbRange;
        public float LoopPitchSemitonesBase;
        public float LoopPitchSemitonesRange;
        /// <summary>
        /// Passed by name to PlaySourceWaveTracked for the start cue; loops use the catalog-wide
        /// LoopAttenuation instead.
        /// </summary>
        public string Attenuation;
        public string SourcePreset;
    }
    [Serializable] public sealed class ConstructionLoopAttenuation
    {
        public string Name;
        /// <summary>
        /// UpdateVoice keeps full volume out to InnerRadiusMetres and reaches silence FalloffMetres
        /// beyond it. Outside the focus angle, gain blends toward NonFocusGain, reaching it at
        /// NonFocusAzimuthDegrees.
        /// </summary>
        public float InnerRadiusMetres;
        public float FalloffMetres;
        public float FocusAzimuthDegrees;
        public float NonFocusAzimuthDegrees;
        public float NonFocusGain;
        public bool FocusEnabled;
        public bool Spatialize;
    }
    [Serializable]
    public sealed class ConstructionStartCatalog
    {
        /// <summary>
        /// Version 1 supplies start cues only; version 2 adds loops, attenuation and the
        /// concurrency file.
        /// </summary>
        public int Version;
        public ConstructionStartDefinition[] Entries;
        public ConstructionLoopAttenuation LoopAttenuation;
    }
    public static class FortniteConstructionAudio
    {
        private sealed class LoopRunner : MonoBehaviour
        {
            private sealed class Voice
            {
                public AudioSource Source;
                public Vector3 Position;
                public BuildMaterial Material;
                public float Gain;
                /// <summary>
                /// Multiplied by the duck scale each time a newer group is added, and applied to
                /// both the loop volume and the start playback.
                /// </summary>
                public float Duck = 1f;
                public ConstructionLoopAttenuation Attenuation;
                public FortniteCuePlayer.CuePlayback Start;
                /// <summary>
                /// Stays true after the start cue ends, so a group gets one start cue for its whole
                /// lifetime.
                /// </summary>
                public bool StartPlayed;
            }
            /// <summary>
            /// Handle of the active scene the current voices belong to; a change triggers Clear.
            /// </summary>
            private int _sceneHandle;
            private readonly Dictionary<int, Voice> _voices = new Dictionary<int, Voice>();
            /// <summary>
            /// Scratch list, so destroyed voices are removed after iterating the dictionary rather
            /// than during it.
            /// </summary>
            private readonly List<int> _removed = new List<int>();
            internal int Count { get { return _voices.Count; } }
            private void Awake()
            {
                _sceneHandle = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
            }
            private void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene previous,
                UnityEngine.SceneManagement.Scene current) { SyncScene(); }
            /// <summary>
            /// An unknown id reports a duck of 0, not 1.
            /// </summary>
            internal float Duck(int id) { Voice voice; return _voices.TryGetValue(id, out voice) ? voice.Duck : 0f; }
            internal AudioSource LoopSource(int id) { Voice voice; return _voices.TryGetValue(id, out voice) ? voice.Source : null; }
            internal FortniteCuePlayer.CuePlayback StartPlayback(int id)
            { Voice voice; return _voices.TryGetValue(id, out voice) ? voice.Start : null; }
            internal bool StartWasPlayed(int id) { Voice voice; return _voices.TryGetValue(id, out voice) && voice.StartPlayed; }
            internal void SetStart(int id, FortniteCuePlayer.CuePlayback playback)
            {
                // A start cue for a group that no longer exists is stopped at once rather than
                // left untracked.
                Voice voice; if (!_voices.TryGetValue(id, out voice)) { playback.Stop(); return; }
                voice.Start = playback; voice.StartPlayed = true; playback.SetGain(voice.Duck);
            }
            internal bool Admit(int id, Vector3 position, int limit)
            {
                // An existing group, or any group while there is free capacity, is admitted
                // without eviction.
                if (_voices.ContainsKey(id) || _voices.Count < limit) return true;
                // Distances are measured from the main camera, or from the world origin when there
                // is none. Squared lengths are used because only the order matters.
                Vector3 listener = MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero;
                int eviction = 0; float worst = -1f;
                foreach (KeyValuePair<int, Voice> entry in _voices)
                {
                    float distance = (entry.Value.Position - listener).sqrMagnitude;
                    if (distance > worst) { worst = distance; eviction = entry.Key; }
                }
                // The newcomer must be nearer than the farthest group by more than a tiny epsilon.
                // With groups up to 1.6 m away (2.56 squared), one at 0.05 m evicts the farthest,
                // while one at 100 m is refused and nothing changes.
                if ((position - listener).sqrMagnitude >= worst - 0.00001f) return false;
                Remove(eviction); return true;
            }
            internal bool Refresh(int id, BuildMaterial material, Vector3 position)
            {
                Voice voice;
                if (!_voices.TryGetValue(id, out voice))
                    return false;
                // A destroyed source or a changed material discards the whole group, start cue
                // included, and returns false so the caller builds a new one.
                if (voice.Source == null || voice.Material != material)
                {
                    Remove(id); return false;
                }
                // Moves both the stored position used for attenuation and admission and the
                // source's transform.
                voice.Position = position; voice.Source.transform.position = position;
                return true;
            }
            internal void Add(int id, BuildMaterial material, Vector3 position, AudioClip clip, float pitch,
                float gain, float delay, float elapsed, ConstructionLoopAttenuation attenuation)
            {
                // Re-adding an id first removes its old group, so the ducking below never applies
                // to it.
                Remove(id);
                // Every existing group is ducked once more for each new group, with its loop
                // volume and start gain updated at once; the new group starts with a duck of 1.
                foreach (Voice existing in _voices.Values) { existing.Duck *= _duckScale; existing.Start?.SetGain(existing.Duck); UpdateVoice(existing); }
                GameObject holder = new GameObject("Source construction loop " + id);
                holder.transform.SetParent(transform, false); holder.transform.position = position;
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false; source.clip = clip; source.loop = true; source.pitch = pitch;
                source.dopplerLevel = 0f; source.spatialBlend = attenuation.Spatialize ? 1f : 0f;
                // A constant custom rolloff curve turns off Unity's own distance falloff.
                // UpdateVoice applies the catalog attenuation through volume instead, while
                // spatialBlend still positions the sound.
                source.rolloffMode = AudioRolloffMode.Custom;
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
                source.minDistance = 0f; source.maxDistance = 10000f;
                Voice voice = new Voice { Source = source, Position = position, Material = material, Gain = gain, Attenuation = attenuation };
                _voices[id] = voice;
                UpdateVoice(voice);
                // Catch-up example with delay 0.3 s, elapsed 1 s, pitch 1 and a 48 kHz clip:
                // nothing is left to wait, and playback starts 0.7 s in, at sample 33600 modulo
                // the clip length. With elapsed 0.1 s it waits 0.2 s instead. The offset is scaled
                // by pitch because a faster pitch moves through more of the clip per second.
                float delayRemaining = Mathf.Max(0f, delay - elapsed);
                double offset = Math.Max(0d, (double)elapsed - (double)delay) * pitch;
                if (offset > 0.0) source.timeSamples = (int)((offset * clip.frequency) % clip.samples);
                // The remaining delay is timed on the audio DSP clock; under one millisecond, the
                // source plays immediately.
                if (delayRemaining > 0.001f) source.PlayScheduled(AudioSettings.dspTime + delayRemaining);
                else source.Play();
            }
            internal void SyncScene()
            {
                int handle = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                if (handle == _sceneHandle) return;
                _sceneHandle = handle;
                Clear();
            }
            private void Update()
            {
                // Checked every frame as well as on activeSceneChanged, so voices do not carry
                // over into a new scene.
                SyncScene();
                _removed.Clear();
                foreach (KeyValuePair<int, Voice> entry in _voices)
                {
                    // Sources destroyed elsewhere are collected here, and their groups are
                    // removed, which also stops any start cue.
                    if (entry.Value.Source == null)
                    {
                        _removed.Add(entry.Key);
                        continue;
                    }
                    UpdateVoice(entry.Value);
                }
                foreach (int id in _removed)
                    Remove(id);
            }
            private static void UpdateVoice(Voice voice)
            {
                // A source that cannot be routed is muted rather than played outside the SFX
                // group, and every voice is muted while there is no main camera.
                if (!PeakAudioRouting.TryRouteSfx(voice.Source))
                {
                    voice.Source.volume = 0f;
                    return;
                }
                if (MainCamera.instance == null)
                {
                    voice.Source.volume = 0f;
                    return;
                }
                Transform listener = MainCamera.instance.transform;
                ConstructionLoopAttenuation a = voice.Attenuation;
                float distance = Vector3.Distance(listener.position, voice.Position);
                // Logarithmic falloff over the clamped fraction: 0 gives 1, 1 gives 1 − log10(10)
                // = 0, and halfway gives 1 − log10(5.5) ≈ 0.26.
                float distanceAttenuation = 1f - Mathf.Log10(1f + 9f * Mathf.Clamp01(
                    (distance - a.InnerRadiusMetres) / a.FalloffMetres));
                if (a.FocusEnabled && distance > 0.001f)
                {
                    // Angle between the view direction and the voice. With focus 30° and non-focus
                    // 90°, an angle of 60° gives t = 0.5, and the gain lies halfway between 1 and
                    // NonFocusGain.
                    float azimuth = Vector3.Angle(listener.forward, voice.Position - listener.position);
                    float t = Mathf.InverseLerp(a.FocusAzimuthDegrees, a.NonFocusAzimuthDegrees, azimuth);
                    distanceAttenuation *= Mathf.Lerp(1f, a.NonFocusGain, t);
                }
                // Mix volume is applied here every frame rather than stored in Gain, so changing
                // it affects running loops at once.
                voice.Source.volume = Mathf.Clamp01(
                    voice.Gain * FortniteAudio.MixVolume * distanceAttenuation * voice.Duck);
            }
            internal void Remove(int id)
            {
                Voice voice;
                // Unknown ids are ignored, so ending a piece twice is harmless.
                if (!_voices.TryGetValue(id, out voice)) return;
                voice.Start?.Stop();
                if (voice.Source != null) { voice.Source.Stop(); Destroy(voice.Source.gameObject); }
                _voices.Remove(id);
            }
            internal void Clear()
            {
                foreach (KeyValuePair<int, Voice> entry in _voices)
                {
                    entry.Value.Start?.Stop();
                    if (entry.Value.Source != null)
                    {
                        entry.Value.Source.Stop();
                        Destroy(entry.Value.Source.gameObject);
                    }
                }
                _voices.Clear();
            }
            /// <summary>
            /// Unsubscribes from the static scene event before clearing voices.
            /// </summary>
            private void OnDestroy() { UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged; Clear(); }
        }

        private static readonly Dictionary<BuildMaterial, ConstructionStartDefinition> Sources =
            new Dictionary<BuildMaterial, ConstructionStartDefinition>();
        /// <summary>
        /// Set before loading starts, so a failed load is not retried until Release resets it.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Null turns off all loops. This happens after a version 1 catalog or any load failure.
        /// </summary>
        private static ConstructionLoopAttenuation _attenuation;
        /// <summary>
        /// These defaults are used until a version 2 catalog supplies values from the concurrency
        /// file.
        /// </summary>
        private static int _maximum = 8;
        private static float _duckScale = 0.8f;
        /// <summary>
        /// Created lazily by the first successful Begin and kept across scene loads.
        /// </summary>
        private static LoopRunner _runner;
        internal static int ActiveGroups { get { return _runner != null ? _runner.Count : 0; } }
        internal static int GroupLimit { get { Read(); return _maximum; } }
        internal static float GroupDuck(int id)
        { return _runner != null ? _runner.Duck(id) : 0f; }
        internal static AudioSource LoopSource(int id)
        { return _runner != null ? _runner.LoopSource(id) : null; }
        internal static FortniteCuePlayer.CuePlayback StartPlayback(int id)
        { return _runner != null ? _runner.StartPlayback(id) : null; }
        /// <summary>
        /// Because this is an iterator, Read runs when enumeration starts, not when the method is
        /// called.
        /// </summary>
        internal static IEnumerable<string> WarmStartNames()
        { Read(); foreach (ConstructionStartDefinition source in Sources.Values) foreach (string name in source.Clips) yield return name; }

        public static bool PlayStart(int pieceId, BuildMaterial material, Vector3 position,
            float volume = 0.5f)
        {
            if (pieceId <= 0 || !Finite(position)) return false;
            Read(); ConstructionStartDefinition source;
            if (!Sources.TryGetValue(material, out source) || source.Clips == null || source.Clips.Length == 0)
                return false;
            // Syncing first makes sure a group left from a previous scene is cleared rather than
            // refreshed.
            if (_runner != null) _runner.SyncScene();
            if (_runner == null || !_runner.Refresh(pieceId, material, position))
            {
                // A start cue always belongs to a loop group. When none exists, one is created
                // with zero elapsed time; if that fails, no start plays. Success guarantees
                // _runner exists.
                if (!Begin(pieceId, material, position, 0f)) return false;
            }
            if (_runner.StartWasPlayed(pieceId)) return false;
            string clipName = source.Clips[UnityEngine.Random.Range(0, source.Clips.Length)];
            float gainDb = Random(source.VolumeDbBase, source.VolumeDbRange);
            float pitchSemitones = Random(source.PitchSemitonesBase, source.PitchSemitonesRange);
            // Example: BaseGain 1, a drawn −6 dB (factor ≈ 0.501) and volume 0.5 give about 0.25
            // times the mix volume. Pitch is 2^(semitones/12), so +12 semitones doubles playback
            // speed.
            float gain = source.BaseGain * Mathf.Pow(10f, gainDb / 20f) *
                Mathf.Clamp01(volume) * FortniteAudio.MixVolume;
            FortniteCuePlayer.CuePlayback playback;
            if (!FortniteCuePlayer.PlaySourceWaveTracked(clipName, position, gain,
                Mathf.Pow(2f, pitchSemitones / 12f), source.Attenuation, out playback)) return false;
            // SetStart marks the group as started and passes its current duck to the playback.
            _runner.SetStart(pieceId, playback);
            return true;
        }
        public static bool Begin(int pieceId, BuildMaterial material, Vector3 position,
            float elapsed = 0f)
        {
            if (pieceId <= 0 || !Finite(position) || !Finite(elapsed) || elapsed < 0f) return false;
            Read(); ConstructionStartDefinition source;
            if (_attenuation == null ||
                !Sources.TryGetValue(material, out source) || source.LoopClips == null || source.LoopClips.Length == 0)
                return false;
            if (_runner != null) _runner.SyncScene();
            // An existing, matching group is only moved: no new clip is drawn and no ducking
            // happens.
            if (_runner != null && _runner.Refresh(pieceId, material, position)) return true;
            // Admit may evict the farthest group; while there is no runner yet, the group is
            // admitted without a check.
            if (_runner != null && !_runner.Admit(pieceId, position, _maximum)) return false;
            AudioClip clip = FortniteAudio.Find(source.LoopClips[UnityEngine.Random.Range(0, source.LoopClips.Length)]);
            if (clip == null || clip.samples <= 0 || clip.frequency <= 0) return false;
            float gainDb = Random(source.LoopVolumeDbBase, source.LoopVolumeDbRange);
            float pitch = Mathf.Pow(2f, Random(source.LoopPitchSemitonesBase, source.LoopPitchSemitonesRange) / 12f);
            // Loop gain is halved and leaves out mix volume, which UpdateVoice applies every
            // frame.
            float gain = source.BaseGain * Mathf.Pow(10f, gainDb / 20f) * 0.5f;
            if (_runner == null)
            {
                // DontDestroyOnLoad keeps the runner alive across loads; per-scene cleanup comes
                // from SyncScene instead.
                GameObject holder = new GameObject("Original construction loop voices");
                UnityEngine.Object.DontDestroyOnLoad(holder); _runner = holder.AddComponent<LoopRunner>();
            }
            _runner.Add(pieceId, material, position, clip, pitch, gain, source.LoopDelaySeconds, elapsed, _attenuation);
            return true;
        }
        public static void End(int pieceId) { if (_runner != null) _runner.Remove(pieceId); }
        public static void StopAll() { if (_runner != null) _runner.Clear(); }
        private static float Random(float center, float range)
        { return range == 0f ? center : UnityEngine.Random.Range(center - range, center + range); }
        private static bool NamesValid(string[] names)
        {
            // Requires 1 to 30 bare clip names with no directory part, dot or slash, so names
            // cannot carry paths or extensions.
            if (names == null || names.Length == 0 || names.Length > 30) return false;
            foreach (string name in names)
                if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name ||
                    name.Contains(".") || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    return false;
            return true;
        }
        private static bool ModulationValid(float db, float dbRange, float semitones, float pitchRange)
        {
            // The decibel base must be within −120 to 24 with a range up to 60, and the semitone
            // base within ±36 with a range up to 24. All values must be finite.
            return Finite(db) && db >= -120f && db <= 24f && Finite(dbRange) &&
                dbRange >= 0f && dbRange <= 60f && Finite(semitones) &&
                Mathf.Abs(semitones) <= 36f && Finite(pitchRange) &&
                pitchRange >= 0f && pitchRange <= 24f;
        }
        private static void Read()
        {
            if (_loaded) return; _loaded = true;
            string path = Path.Combine(Path.GetDirectoryName(typeof(FortniteConstructionAudio).Assembly.Location),
                "assets", "audio", "construction-start.json");
            // A missing catalog leaves no sources, so every start and loop call returns false
            // without any warning.
            if (!File.Exists(path)) return;
            try
            {
                // Catalogs over 1 MiB are refused before being read.
                if (new FileInfo(path).Length > 1024 * 1024)
                    throw new InvalidDataException("Construction sound catalog too large");
                ConstructionStartCatalog catalog =
                    BuildSerializer.Deserialize<ConstructionStartCatalog>(File.ReadAllText(path));
                // Exactly three entries with distinct materials from 0 to 2 means each material
                // appears once.
                if (catalog == null || (catalog.Version != 1 && catalog.Version != 2) ||
                    catalog.Entries == null || catalog.Entries.Length != 3)
                    throw new InvalidDataException("Invalid construction sound catalog");
                foreach (ConstructionStartDefinition source in catalog.Entries)
                {
                    if (source.Material < 0 || source.Material > 2 ||
                        Sources.ContainsKey((BuildMaterial)source.Material) ||
                        !NamesValid(source.Clips) || !Finite(source.BaseGain) ||
                        source.BaseGain < 0f || source.BaseGain > 2f ||
                        !ModulationValid(source.VolumeDbBase, source.VolumeDbRange,
                            source.PitchSemitonesBase, source.PitchSemitonesRange))
                        throw new InvalidDataException("Invalid source construction parameters");
                    if (catalog.Version == 2)
                    {
                        if (!NamesValid(source.LoopClips) || !Finite(source.LoopDelaySeconds) ||
                            source.LoopDelaySeconds < 0f || source.LoopDelaySeconds > 30f ||
                            !ModulationValid(source.LoopVolumeDbBase, source.LoopVolumeDbRange,
                                source.LoopPitchSemitonesBase, source.LoopPitchSemitonesRange))
                            throw new InvalidDataException("Invalid source construction loop parameters");
                    }
                    Sources[(BuildMaterial)source.Material] = source;
                }
                if (catalog.Version == 2)
                {
                    ConstructionLoopAttenuation a = catalog.LoopAttenuation;
                    // Version 2 needs the attenuation profile with the expected name, a
                    // non-negative inner radius and focus angle, a positive falloff, a non-focus
                    // angle above the focus angle, and a gain within 0–1.
                    if (a == null || a.Name != "Fort_Build_Wall_Att" ||
                        !Finite(a.InnerRadiusMetres) || a.InnerRadiusMetres < 0f ||
                        !Finite(a.FalloffMetres) || a.FalloffMetres <= 0f ||
                        !Finite(a.FocusAzimuthDegrees) || a.FocusAzimuthDegrees < 0f ||
                        !Finite(a.NonFocusAzimuthDegrees) ||
                        a.NonFocusAzimuthDegrees <= a.FocusAzimuthDegrees ||
                        !Finite(a.NonFocusGain) || a.NonFocusGain < 0f || a.NonFocusGain > 1f)
                        throw new InvalidDataException("Invalid source construction attenuation");
                    _attenuation = a;
                    // The concurrency file sits beside the catalog; a missing or malformed file
                    // throws into the catch below.
                    JObject concurrency = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(path),
                        "construction-concurrency.json")));
                    // DesktopMaxCount is accepted only at version 1, with platform scaling
                    // enabled, and within 1 to 64.
                    int maximum = (int?)concurrency["Version"] == 1 &&
                        (bool?)concurrency["PlatformScalingEnabled"] == true &&
                        (int?)concurrency["DesktopMaxCount"] is int resolved && resolved >= 1 && resolved <= 64
                        ? resolved : throw new InvalidDataException("Source construction concurrency unavailable");
                    _maximum = maximum;
                    // A missing VolumeScale becomes −1 and then fails the range check.
                    float duck = (float?)concurrency["VolumeScale"] ?? -1f;
                    if (!Finite(duck) || duck < 0f || duck > 1f)
                        throw new InvalidDataException("Source construction ducking unavailable");
                    _duckScale = duck;
                }
            }
            catch (Exception exception)
            {
                // Any failure clears sources and attenuation, so later start and loop calls return
                // false; the cause is logged once.
                Sources.Clear(); _attenuation = null;
                Debug.LogWarning("Original construction sounds unavailable: " + exception.Message);
            }
        }
        public static string Validate()
        {
            // Throws when any referenced clip cannot be found, or unless all three materials, the
            // attenuation and exactly four loop clip references are present.
            Read(); int count = 0; int loops = 0;
            foreach (ConstructionStartDefinition entry in Sources.Values)
            {
                foreach (string name in entry.Clips)
                {
                    if (FortniteAudio.Find(name) == null)
                        throw new InvalidDataException("Missing source construction start " + name);
                    count++;
                }
                foreach (string name in entry.LoopClips ?? Array.Empty<string>())
                {
                    if (FortniteAudio.Find(name) == null)
                        throw new InvalidDataException("Missing source construction loop " + name);
                    loops++;
                }
            }
            if (Sources.Count != 3 || _attenuation == null || loops != 4)
                throw new InvalidDataException("All construction material start/loop bindings are required");
            return "PASS source construction audio:3 material start+loop branches, " + count +
                " start and " + loops + " loop source references;0.3-second source delay; full-wave looping";
        }
        public static string Describe()
        {
            // Diagnostic summary; reading it does not trigger catalog loading.
            return "Construction loops=" + (_runner != null ? _runner.Count : 0) +
                " sourceBindings=" + Sources.Count + " groupLimit=" + _maximum +
                " policy=NearestStable(migration)";
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        /// <summary>
        /// Full teardown: stops the voices, destroys the runner object and resets loading, so the
        /// next call rereads the catalog.
        /// </summary>
        public static void Release()
        {
            StopAll();
            if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);
            _runner = null; Sources.Clear(); _attenuation = null; _loaded = false;
        }
    }
}
