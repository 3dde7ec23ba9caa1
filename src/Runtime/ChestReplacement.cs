/*
 * Puts loaded presentation views on recognized chests while the native Luggage component keeps its
 * behaviour. Initialize loads a JSON catalog once from assets/chests beside the assembly and
 * validates each ready entry. It then gives a ChestPresentation to every existing Luggage whose
 * kind has a loaded definition; TryAttach and StateChanged cover chests seen later. Live maps each
 * native chest to its view and serves open-state updates, supply search timing and loop audibility
 * ranking. Release tears down views, helper caches and flags so that Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Source presentations for intact chests. Every native Luggage component stays
    /// in charge of interaction, loot and state; these views are attached on top of it.
    /// </summary>
    internal static class ChestReplacement
    {
        internal const float DefaultVolume = .25f;
        internal static float Volume { get; set; } = DefaultVolume;
        internal const float SupplySearchSeconds = .8f;
        /// <summary>
        /// One view per native chest. An entry is added only after its view initializes, and Forget
        /// removes it only while the stored view still matches.
        /// </summary>
        static readonly Dictionary<Luggage, ChestPresentation> Live = new();
        /// <summary>
        /// Holds only entries that were Ready and passed ValidateDefinition, keyed by Kind with
        /// ordinal comparison.
        /// </summary>
        static readonly Dictionary<string, ChestSourceDefinition> Definitions = new(StringComparer.Ordinal);
        static bool _initialized;
        /// <summary>
        /// Set once per Initialize/Release cycle, even when loading failed, so a missing or bad
        /// catalog is not read again until Release.
        /// </summary>
        static bool _loaded;
        static string _status = "not initialized";
        /// <summary>
        /// The shared audio mix volume times Volume; a mix of 1 and the default Volume give 0.25.
        /// </summary>
        internal static float MixGain => FortniteAudio.MixVolume * Volume;
        internal static int Count => Live.Count;

        internal static string Describe() { return "source chests=" + Live.Count + " catalog=" + _status; }

        internal static void Initialize()
        {
            // Repeated calls return here; TryAttach also skips chests already in Live.
            if (_initialized) return;
            _initialized = true;
            Load();
            // Inactive objects are included so chests disabled at startup also get views.
            var existing = Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var chest in existing) TryAttach(chest);
        }

        internal static string KindFor(Luggage chest)
        {
            // The order of checks decides the kind: respawn and mirage chests are excluded first,
            // and the cursed type and tags win over displayName. A chest named "Luggage" but
            // tagged ClownLuggage is therefore Llama. Null means the chest keeps its native look.
            if (chest == null || chest is RespawnChest || chest.GetComponent<MirageLuggage>() != null) return null;
            if (chest is LuggageCursed) return "Ancient";
            if (chest.CompareTag("ClownLuggage")) return "Llama";
            if (chest.CompareTag("Trap")) return "Gold";
            switch (chest.displayName)
            {
                case "Luggage": return "Gold";
                case "Big Luggage": return "Blue";
                case "Explorer's Luggage":
                case "Climber Luggage":
                case "Climber's Luggage": return "Supply";
                default: return null;
            }
        }

        /// <summary>
        /// The wave count that FortniteCuePlayer.ValidateAction must report for the kind's opening
        /// action. -1 marks an unknown kind, which Load rejects.
        /// </summary>
        static int OpeningWaves(string kind)
        {
            switch (kind)
            {
                case "Gold": case "Blue": case "Ancient": return 5;
                case "Llama": return 1;
                case "Supply": return 2;
                default: return -1;
            }
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            Definitions.Clear();
            string root = Path.GetDirectoryName(typeof(ChestReplacement).Assembly.Location);
            string path = Path.Combine(root, "assets", "chests", "chests.json");
            if (!File.Exists(path))
            {
                _status = "source catalog unavailable; native luggage retained";
                return;
            }

            try
            {
                // Caps the catalog at 1,048,576 bytes before the whole file is read into memory.
                if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("Chest catalog too large");
                var catalog = JsonConvert.DeserializeObject<ChestSourceCatalog>(File.ReadAllText(path));
                // A null catalog fails the first test, because null never equals 1.
                if (catalog?.Version != 1 || catalog.Entries == null || catalog.Entries.Length != 5)
                    throw new InvalidDataException("Expected five original container definitions");
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in catalog.Entries)
                {
                    // Five entries with distinct known kinds means each of the five kinds appears
                    // exactly once. Entries that are not Ready pass this identity check but are
                    // not validated or stored, so those kinds keep native luggage.
                    if (entry == null || OpeningWaves(entry.Kind) < 0 || !ids.Add(entry.Kind))
                        throw new InvalidDataException("Chest variant identity mismatch");
                    if (!entry.Ready) continue;
                    ValidateDefinition(entry);
                    Definitions.Add(entry.Kind, entry);
                }
                _status = Definitions.Count + " ready source variants; incomplete variants retain native luggage";
            }
            catch (Exception ex)
            {
                // Any failure discards every definition, so a partly loaded catalog never attaches
                // views.
                Definitions.Clear();
                _status = "native luggage retained: " + ex.Message;
                Debug.LogWarning("Source chests unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns normally only when every check passes; the first failing check throws
        /// InvalidDataException, which Load turns into a status message.
        /// </summary>
        internal static void ValidateDefinition(ChestSourceDefinition entry)
        {
            // Accepts exactly 64 hexadecimal characters, the length of a SHA-256 hex digest.
            bool Hash(string value) { return value != null && value.Length == 64 && value.All(Uri.IsHexDigit); }
            if (entry == null || !entry.Ready || !Hash(entry.SourceSha256) || string.IsNullOrWhiteSpace(entry.SourcePackage))
                throw new InvalidDataException("Chest source provenance/readiness missing");
            Model(entry.Model);
            Transform(entry.LocalPosition, entry.LocalRotation, entry.LocalScale);
            var balloon = entry.SupplyBalloon;
            if (balloon != null)
            {
                // A balloon is only allowed on a Supply crate that disappears when opened.
                if (entry.Kind != "Supply" || !entry.DestroyOnOpen)
                    throw new InvalidDataException("A Supply Drop balloon requires a crate that disappears when opened");
                Model(balloon.Model);
                Transform(balloon.LocalPosition, balloon.LocalRotation, balloon.LocalScale);
            }
            // The offset must lie from 0 to 1 metres; NaN and infinity fail Finite first.
            if (!Finite(entry.LootOffsetMetres) || entry.LootOffsetMetres < 0f || entry.LootOffsetMetres > 1f)
                throw new InvalidDataException("Invalid loot launch offset");
            // An open model is needed only when the crate stays in the scene after opening.
            if (!entry.DestroyOnOpen)
            {
                Model(entry.OpenModel);
                Transform(entry.OpenLocalPosition, entry.OpenLocalRotation, entry.OpenLocalScale);
            }
            // Gold chests, and any chest with a hinge profile, need a lid mask in the source model.
            if (entry.Kind == "Gold" || entry.HingeOpening != null)
            {
                // The lid mask needs four colour floats per vertex, counting Vertices as three
                // floats per vertex, and Tangents of the same length. For example, 300 vertex
                // floats make 100 vertices and need 400 colour and 400 tangent floats. A Gold
                // entry without HingeOpening also fails here.
                if (entry.HingeOpening == null || !FortniteModelLoader.TryData(entry.Model, out var lidSource)
                    || lidSource.Colors?.Length != lidSource.Vertices.Length / 3 * 4
                    || lidSource.Tangents?.Length != lidSource.Colors.Length) throw new InvalidDataException(
                    "Chest source lid mask or animation profile is missing");
                entry.HingeOpening.Validate();
            }
            bool gold = entry.Kind == "Gold";
            bool blue = entry.Kind == "Blue";
            // A glow is required for Gold and Blue; other kinds may omit it, but if present it is
            // checked the same way, with four tint channels each from 0 to 1.
            if (gold || blue || entry.GlowModel != null)
            {
                Model(entry.GlowModel);
                Transform(entry.GlowLocalPosition, entry.GlowLocalRotation, entry.GlowLocalScale);
                if (entry.GlowTint?.Length != 4 || entry.GlowTint.Any(v => !Finite(v) || v < 0f || v > 1f))
                    throw new InvalidDataException("Source light tint unavailable");
            }
            const float maximumEmission = 16f;
            // Emission is optional; when given it must have three channels, each from 0 to 16.
            if (entry.ClosedEmissionRgb != null && (entry.ClosedEmissionRgb.Length != 3
                || entry.ClosedEmissionRgb.Any(v => !Finite(v) || v < 0f || v > maximumEmission)))
                throw new InvalidDataException("Invalid original chest emission inputs");
            var loop = entry.ProximityLoop;
            // Gold and Blue must carry a loop; other kinds are checked only when they have one.
            if (gold || blue || loop != null)
            {
                if (loop == null || !loop.LoopingVerified || !Hash(loop.SourceSha256)
                    || string.IsNullOrWhiteSpace(loop.AttenuationSource) || !Finite(loop.Volume) || loop.Volume < 0f
                    || loop.Volume > 4f || !Finite(loop.Pitch) || loop.Pitch <= 0f || loop.Pitch > 4f
                    || !Finite(loop.InnerRadiusMetres) || loop.InnerRadiusMetres < 0f || !Finite(loop.FalloffMetres)
                    || loop.FalloffMetres < 0f || !Finite(loop.FadeInSeconds) || loop.FadeInSeconds < 0f
                    || (loop.DistanceAlgorithm != "Linear" && loop.DistanceAlgorithm != "Logarithmic"
                        && loop.DistanceAlgorithm != "Custom") || !SafeName(loop.Clip)
                    || FortniteAudio.Find(loop.Clip) == null)
                    throw new InvalidDataException("Verified chest loop/attenuation unavailable");
                // Without a Clips list, the single Clip is the only random-loop choice.
                var clips = loop.Clips ?? new[] { loop.Clip };
                foreach (var name in clips) if (!SafeName(name) || FortniteAudio.Find(name) == null)
                    throw new InvalidDataException("Chest random-loop source unavailable");
                if (loop.DistanceAlgorithm == "Custom")
                {
                    var keys = loop.Curve;
                    // Accept 2 to 32 finite keys in ascending time order.
                    if (keys == null || keys.Length < 2 || keys.Length > 32
                        || keys.Any(k => k == null || !Finite(k.Time) || !Finite(k.Value)
                            || !Finite(k.InTangent) || !Finite(k.OutTangent))
                        || !keys.Select(k => k.Time).SequenceEqual(keys.Select(k => k.Time).OrderBy(t => t)))
                        throw new InvalidDataException("Source chest attenuation keys unavailable");
                }
            }
            // Shared chest materials are prepared only for the two kinds that need them.
            if (gold || blue) ChestSourceMaterials.EnsureAvailable();
            int waves = OpeningWaves(entry.Kind);
            // Ancient chests reuse the Gold opening action. The action's wave count must match
            // OpeningWaves, so Llama needs ChestOpenLlama with 1 wave.
            string expectedAction = entry.Kind == "Ancient" ? "ChestOpenGold" : "ChestOpen" + entry.Kind;
            if (waves > 0 && (entry.OpeningAction != expectedAction || FortniteCuePlayer.ValidateAction(entry.OpeningAction) != waves))
                throw new InvalidDataException("Original chest opening event/graph unavailable");
        }

        static void Model(string name)
        {
            // The name must be a plain single segment and load through FortniteModelLoader.
            if (!SafeName(name) || !FortniteModelLoader.TryData(name, out _))
                throw new InvalidDataException("Original chest model unavailable: " + name);
        }
        static bool SafeName(string name)
        {
            // Rejects separators, a drive colon and the dot names, so a name cannot point to
            // another directory.
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                && name != "." && name != "..";
        }

        static void Transform(float[] p, float[] q, float[] s)
        {
            // Position and scale need three values and rotation a quaternion of four; scale must
            // be positive and the squared norm within .001 of 1. (0,0,0,1) passes, while
            // (0,0,0,.99) gives .9801 and fails.
            if (p?.Length != 3 || q?.Length != 4 || s?.Length != 3 || p.Any(v => !Finite(v))
                || q.Any(v => !Finite(v)) || s.Any(v => !Finite(v) || v <= 0f)
                || Mathf.Abs(q.Sum(v => v * v) - 1f) > .001f)
                throw new InvalidDataException("Verified chest component transform unavailable");
        }

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        internal static void TryAttach(Luggage chest)
        {
            // Nothing attaches before Initialize, and each chest is attached at most once.
            if (!_initialized || chest == null || Live.ContainsKey(chest)) return;
            string kind = KindFor(chest);
            if (kind == null) return;
            Load();
            if (!Definitions.TryGetValue(kind, out var definition)) return;
            // The component is added before initialization; on failure it is disposed and
            // destroyed, so the chest keeps its native look and Live records only successes.
            var view = chest.gameObject.AddComponent<ChestPresentation>();
            try
            {
                view.Initialize(chest, definition);
                Live.Add(chest, view);
            }
            catch (Exception ex)
            {
                view.Dispose();
                Object.Destroy(view);
                Debug.LogWarning("Original chest presentation retained native luggage: " + ex.Message);
            }
        }

        internal static void StateChanged(Luggage chest, bool openingEvent = false)
        {
            if (!_initialized || chest == null) return;
            // Attaches lazily first, so a chest seen only when its state changes still gets a
            // view.
            TryAttach(chest);
            if (Live.TryGetValue(chest, out var view)) view.ApplyOpenState(chest.IsOpen, openingEvent);
        }

        internal static void Forget(Luggage native, ChestPresentation view)
        {
            // ReferenceEquals bypasses Unity's null check, so a destroyed native chest can still
            // be removed. A view that no longer owns the entry leaves it alone.
            if (!ReferenceEquals(native, null) && Live.TryGetValue(native, out var current) && ReferenceEquals(current, view)) Live.Remove(native);
        }

        internal static void Release()
        {
            // Iterates a copy, so removals made during teardown cannot break the enumeration.
            foreach (var view in Live.Values.ToArray())
                if (view != null) { view.Dispose(); Object.Destroy(view); }
            Live.Clear();
            Definitions.Clear();
            ChestHitFeedback.Release();
            SupplyChestBurst.Release();
            LlamaConfettiBurst.Release();
            RareChestRays.Release();
            ChestOpeningParticles.Release();
            ChestCollisionLease.Release();
            ChestModelPool.Release();
            ChestSourceMaterials.Release();
            // Clearing both flags lets the next Initialize reload the catalog and reattach.
            _initialized = _loaded = false;
            _status = "released";
        }

        internal static ChestSourceDefinition Definition(string kind)
        {
            Load();
            return Definitions.TryGetValue(kind, out var d) ? d : null;
        }

        internal static bool UsesSupplySearchTime(Luggage chest)
        {
            // Supply search time applies only while the chest's supply view is active and still
            // shows its closed model.
            return Live.TryGetValue(chest, out var view) && view != null && view.isActiveAndEnabled
                && view.Kind == "Supply" && view.ClosedActive;
        }

        /// <summary>
        /// Linear example: inner 2, falloff 10, distance 7 gives t01 .5 and gain .5. Logarithmic at
        /// .5 gives 1 - log10(5.5), about .26, and at 1 gives 0. NaN or negative distance, or any
        /// distance past the inner radius with no falloff, gives 0.
        /// </summary>
        internal static float DistanceGain(ChestLoopDefinition loop, float metres)
        {
            if (loop == null || !Finite(metres) || metres < 0f) return 0f;
            if (metres <= loop.InnerRadiusMetres) return 1f;
            if (loop.FalloffMetres <= 0f) return 0f;
            float t01 = Mathf.Clamp01((metres - loop.InnerRadiusMetres) / loop.FalloffMetres);
            if (loop.DistanceAlgorithm == "Custom")
            {
                // Evaluate the two adjacent source keys as a cubic Hermite curve.
                var keys = loop.Curve;
                if (keys == null || keys.Length < 2) return 0f;
                // Before the first key the first value holds; past the last key the last value
                // holds, clamped.
                if (t01 <= keys[0].Time) return keys[0].Value;
                for (int i = 1; i < keys.Length; i++) if (t01 <= keys[i].Time)
                {
                    var a = keys[i - 1]; var b = keys[i];
                    float span = b.Time - a.Time;
                    if (span <= 0f) return 0f;
                    float t = (t01 - a.Time) / span;
                    float t2 = t * t, t3 = t2 * t;
                    // Hermite basis with tangents scaled by span: t=0 gives a.Value, t=1 gives
                    // b.Value, and the result is clamped to 0 to 1.
                    return Mathf.Clamp01((2f * t3 - 3f * t2 + 1f) * a.Value + (t3 - 2f * t2 + t) * span * a.OutTangent
                        + (-2f * t3 + 3f * t2) * b.Value + (t3 - t2) * span * b.InTangent);
                }
                return Mathf.Clamp01(keys[keys.Length - 1].Value);
            }
            if (loop.DistanceAlgorithm == "Logarithmic") return 1f - Mathf.Log10(1f + 9f * t01);
            return 1f - t01; // Linear
        }

        // A loop is audible unless six other active, closed chests with loops are nearer to the
        // listener. Equal distances are ordered by instance id so the choice stays stable.
        internal static bool Audible(ChestPresentation view, float distance, Vector3 listener)
        {
            int earlier = 0;
            int id = view.GetInstanceID();
            foreach (var other in Live.Values)
            {
                // Only other active, closed chests with a loop compete.
                if (other == null || other == view || !other.isActiveAndEnabled || other.Open || other.Loop == null) continue;
                float candidate = Vector3.Distance(listener, other.Loop.transform.position);
                // Stops as soon as the sixth nearer loop is found.
                if (candidate < distance || (Mathf.Approximately(candidate, distance) && other.GetInstanceID() < id))
                    if (++earlier == 6) return false;
            }
            return true;
        }
    }
}
