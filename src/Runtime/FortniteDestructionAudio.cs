/*
 * Plays one destruction cue per build material at a world position and keeps no more than a set
 * number of them sounding at once. The limit, ducking factor and fade times come from a JSON file
 * beside the assembly, read lazily on the first Play, Prepare or Validate. A single BurstRunner on
 * a persistent object tracks live bursts. When the limit is full it displaces the farthest burst,
 * and each frame it fades every burst toward a gain set by its distance rank. Release tears the
 * runner down and clears the loaded flag, so the next call reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    public static class FortniteDestructionAudio
    {
        public const string ResolutionPolicy = "StopFarthestThenOldest (migration; native omitted default unverified)";

        /// <summary>
        /// Clamped to 0..1 at play time and multiplied by the mix volume; a zero, negative, NaN or
        /// infinite value makes Play return false.
        /// </summary>
        public static float Volume = 0.25f;

        private static bool _loaded;
        /// <summary>
        /// Defaults that stay in force when the JSON file is absent; Validate insists on exactly
        /// these values.
        /// </summary>
        private static int _maximum = 3;
        private static float _distanceScale = 0.2f;
        private static float _attack = 0.15f;
        private static float _release = 0.25f;
        private static BurstRunner _runner;

        /// <summary>
        /// Gain is the clamped Volume times the mix volume, e.g. 0.25 * 0.8 = 0.2. The runner is
        /// created on first use and survives scene loads.
        /// </summary>
        public static bool Play(BuildMaterial material, Vector3 position)
        {
            if (!BuildRules.ValidMaterial(material) || !Finite(position) || !Finite(Volume) || Volume <= 0f || FortniteAudio.MixVolume <= 0f) return false;
            Read();
            if (_runner == null)
            {
                GameObject host = new GameObject("Original destruction cue concurrency");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _runner = host.AddComponent<BurstRunner>();
            }
            // Any valid material other than Wood or Brick falls through to the metal cue.
            string action = material == BuildMaterial.Wood ? "BuildDestroyWood" : material == BuildMaterial.Brick ? "BuildDestroyBrick" : "BuildDestroyMetal";
            return _runner.Play(action, position, Mathf.Clamp01(Volume) * FortniteAudio.MixVolume);
        }

        /// <summary>
        /// Lets callers load settings before the first cue so that a bad file throws there instead.
        /// </summary>
        internal static void Prepare() { Read(); }

        public static string Validate()
        {
            Read();
            int waves = 0;
            foreach (string action in new[] { "BuildDestroyWood", "BuildDestroyBrick", "BuildDestroyMetal" }) waves += FortniteCuePlayer.ValidateAction(action);
            // A file that passes Read's range checks but differs from the defaults by more than
            // 1e-5 still throws here.
            if (_maximum != 3 || Mathf.Abs(_distanceScale - 0.2f) > 0.00001f || Mathf.Abs(_attack - 0.15f) > 0.00001f || Mathf.Abs(_release - 0.25f) > 0.00001f) throw new InvalidDataException("Unexpected installed source destruction concurrency parameters");
            return "PASS original player-built destruction audio:3 material graphs; " + waves + " source wave references; shared limit3 and source distance ducking; resolution policy migrated";
        }

        private static void Read()
        {
            // The flag is set before parsing, so after a throw later calls return at once and keep
            // the earlier values.
            if (_loaded) return;
            _loaded = true;
            string path = Path.Combine(Path.GetDirectoryName(typeof(FortniteDestructionAudio).Assembly.Location), "assets", "audio", "destruction-concurrency.json");
            // A missing file keeps the defaults without error.
            if (!File.Exists(path)) return;
            JObject document = JObject.Parse(File.ReadAllText(path));
            JObject settings = document["SerializedSettings"] as JObject;
            if ((int?)document["Version"] != 1 || settings == null || !((string)settings["VolumeScaleMode"] ?? "").EndsWith("Distance", StringComparison.Ordinal)) throw new InvalidDataException("Invalid source destruction concurrency metadata");
            // Missing keys become out-of-range sentinels (0 or -1) so they fail the check below.
            int maximum = (int?)settings["MaxCount"] ?? 0;
            float scale = (float?)settings["VolumeScale"] ?? -1f;
            float attack = (float?)settings["VolumeScaleAttackTime"] ?? -1f;
            float release = (float?)settings["VolumeScaleReleaseTime"] ?? -1f;
            if (maximum < 1 || maximum > 32 || !Finite(scale) || scale < 0f || scale > 1f || !Finite(attack) || attack < 0f || attack > 10f || !Finite(release) || release < 0f || release > 10f) throw new InvalidDataException("Invalid source destruction concurrency controls");
            // Fields are assigned only after every value has passed, so a partly invalid file
            // changes nothing.
            _maximum = maximum; _distanceScale = scale; _attack = attack; _release = release;
        }

        public static void StopAll()
        {
            if (_runner != null) _runner.Clear();
        }

        /// <summary>
        /// Clearing _loaded makes the next Play reread the file and build a new runner.
        /// </summary>
        public static void Release()
        {
            StopAll();
            if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);
            _runner = null;
            _loaded = false;
        }

        public static string Describe()
        {
            return "Destruction cues=" + (_runner != null ? _runner.Count : 0) + " max=" + _maximum + " resolution=" + ResolutionPolicy;
        }

        /// <summary>
        /// Without a main camera, distances are measured from the world origin.
        /// </summary>
        private static Vector3 Listener { get { return MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero; } }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        /// <summary>
        /// Owns the live bursts and applies both eviction and distance ducking to them.
        /// </summary>
        private sealed class BurstRunner : MonoBehaviour
        {
            private sealed class Burst
            {
                internal FortniteCuePlayer.CuePlayback Playback;
                internal Vector3 Position;
                /// <summary>
                /// DSP start time; it breaks distance ties, with the oldest evicted first and the
                /// newest ranked first.
                /// </summary>
                internal double Started;
                internal double FadeStarted;
                internal float FadeDuration;
                internal float From = 1f;
                /// <summary>
                /// Fade endpoints; Target starts at 1, so a burst that ranks first needs no fade.
                /// </summary>
                internal float Target = 1f;
            }

            private readonly List<Burst> _bursts = new List<Burst>();
            /// <summary>
            /// Reused on each ducking pass, together with the cached comparison delegate, to avoid
            /// per-frame allocation.
            /// </summary>
            private readonly List<Burst> _ranked = new List<Burst>();
            private Comparison<Burst> _compareByDistance;
            private Vector3 _rankListener;
            private int _sceneHandle;
            private string _scene;
            internal int Count { get { return _bursts.Count; } }

            private void Awake()
            {
                Scene scene = SceneManager.GetActiveScene();
                _sceneHandle = (int)scene.handle;
                _scene = scene.name;
                _compareByDistance = CompareByDistance;
            }

            /// <summary>
            /// With max 3 and bursts at distances 2, 5 and 5, the older of the two at 5 is the
            /// candidate. A new cue at 4 displaces it, while one at 6 is refused. Comparisons use
            /// squared distances with a 1e-5 tolerance, so an equal distance displaces. If
            /// PlayTracked then fails, the displaced burst stays stopped.
            /// </summary>
            internal bool Play(string action, Vector3 position, float gain)
            {
                RemoveFinished();
                Vector3 listener = FortniteDestructionAudio.Listener;
                if (_bursts.Count >= FortniteDestructionAudio._maximum)
                {
                    // Displace the farthest burst (oldest on a tie) unless the
                    // requested burst is farther still; then suppress it.
                    int farthest = 0;
                    for (int i = 1; i < _bursts.Count; i++)
                    {
                        float d = (_bursts[i].Position - listener).sqrMagnitude;
                        float o = (_bursts[farthest].Position - listener).sqrMagnitude;
                        if (d > o + 0.00001f || (Mathf.Abs(d - o) <= 0.00001f && _bursts[i].Started < _bursts[farthest].Started)) farthest = i;
                    }
                    if ((position - listener).sqrMagnitude > (_bursts[farthest].Position - listener).sqrMagnitude + 0.00001f) return false;
                    _bursts[farthest].Playback.Stop();
                    _bursts.RemoveAt(farthest);
                }
                FortniteCuePlayer.CuePlayback playback;
                if (!FortniteCuePlayer.PlayTracked(action, position, gain, out playback)) return false;
                _bursts.Add(new Burst { Playback = playback, Position = position, Started = AudioSettings.dspTime });
                UpdateDucking();
                return true;
            }

            private void Update()
            {
                Scene scene = SceneManager.GetActiveScene();
                // A new handle whose scene has the same name only updates the handle and keeps the
                // bursts; a different name stops them all.
                if (scene.handle != (SceneHandle)_sceneHandle)
                {
                    _sceneHandle = (int)scene.handle;
                    if (_scene != scene.name) { _scene = scene.name; Clear(); return; }
                }
                RemoveFinished();
                UpdateDucking();
            }

            private void RemoveFinished()
            {
                // Iterates backward so RemoveAt does not skip entries.
                for (int i = _bursts.Count - 1; i >= 0; i--) if (!_bursts[i].Playback.Active) _bursts.RemoveAt(i);
            }

            private int CompareByDistance(Burst a, Burst b)
            {
                // Nearer bursts sort first, and on equal distance the newer one comes first.
                int compared = (a.Position - _rankListener).sqrMagnitude.CompareTo((b.Position - _rankListener).sqrMagnitude);
                return compared != 0 ? compared : b.Started.CompareTo(a.Started);
            }

            private void UpdateDucking()
            {
                _ranked.Clear();
                if (_bursts.Count == 0) return;
                _ranked.AddRange(_bursts);
                if (_ranked.Count > 1) { _rankListener = FortniteDestructionAudio.Listener; _ranked.Sort(_compareByDistance); }
                double now = AudioSettings.dspTime;
                for (int rank = 0; rank < _ranked.Count; rank++)
                {
                    Burst burst = _ranked[rank];
                    // Rank r targets distanceScale^r; with 0.2, ranks 0, 1 and 2 get 1, 0.2 and
                    // 0.04.
                    float target = Mathf.Pow(FortniteDestructionAudio._distanceScale, rank);
                    // A changed target starts a fade from the current gain, using the attack time
                    // when going down and the release time when going up.
                    if (!Mathf.Approximately(target, burst.Target)) { burst.From = burst.Playback.Gain; burst.Target = target; burst.FadeStarted = now; burst.FadeDuration = target < burst.From ? FortniteDestructionAudio._attack : FortniteDestructionAudio._release; }
                    // A zero duration jumps at once. Example: fading from 0.2 to 1 over 0.25 s
                    // gives 0.6 after 0.125 s.
                    float progress = burst.FadeDuration <= 0f ? 1f : Mathf.Clamp01((float)(now - burst.FadeStarted) / burst.FadeDuration);
                    burst.Playback.Gain = Mathf.Lerp(burst.From, burst.Target, progress);
                }
            }

            internal void Clear()
            {
                // Stops every tracked playback before emptying both lists.
                foreach (Burst burst in _bursts) burst.Playback.Stop();
                _bursts.Clear(); _ranked.Clear();
            }

            /// <summary>
            /// Stops all cues when the host object is destroyed.
            /// </summary>
            private void OnDestroy() { Clear(); }
        }
    }
}
