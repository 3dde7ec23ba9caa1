/*
 * Loads WAV clips from an assets/audio folder next to the assembly, caches them by name, and plays
 * them as one-shots through one persistent 2D AudioSource. PlayAction first offers the action to
 * FortniteCuePlayer. Only if that returns false does it read cues.json, once, and pick a random
 * clip and pitch from the matching entry. Find also caches failed loads as null, so each name
 * touches the disk at most once. Release destroys the source and the clips and clears both maps,
 * so the next call reloads everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    public static class FortniteAudio
    {
        /// <summary>
        /// A null value records a file that was missing or failed to load, so later lookups skip
        /// the disk.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        static readonly Dictionary<string, CueAction> Actions = new Dictionary<string, CueAction>();
        /// <summary>
        /// Set before reading, so a missing or malformed catalog is attempted only once per
        /// Release.
        /// </summary>
        static bool _catalogRead;
        static GameObject _root;
        static AudioSource _source;
        /// <summary>
        /// Scales every one-shot. For example, PlayAction with volume 0.5 hands 0.5 × 0.35 = 0.175
        /// to the cue player.
        /// </summary>
        public static float MixVolume = 0.35f;
        public static float DoorVolume = 0.6f;

        [Serializable]
        public sealed class CueAction
        {
            public string Action;
            public string[] Clips;
            public float Volume = 1f;
            public float PitchMin = 1f;
            public float PitchMax = 1f;
        }

        [Serializable]
        public sealed class CueCatalog
        {
            public CueAction[] Actions;
        }

        public static void PlayAction(string action, float volume = 0.5f, float delay = 0f)
        {
            if (FortniteCuePlayer.Play(action, null, Mathf.Clamp01(volume * MixVolume), delay))
                return;
            if (!_catalogRead)
            {
                _catalogRead = true;
                string path = Path.Combine(Path.GetDirectoryName(typeof(FortniteAudio).Assembly.Location),
                    "assets", "audio", "cues.json");
                if (File.Exists(path))
                {
                    try
                    {
                        CueCatalog catalog = BuildSerializer.Deserialize<CueCatalog>(File.ReadAllText(path));
                        if (catalog != null && catalog.Actions != null)
                            foreach (CueAction cue in catalog.Actions)
                                if (!string.IsNullOrEmpty(cue.Action)) Actions[cue.Action] = cue;
                    }
                    catch (Exception exception)
                    { Debug.LogWarning("Source cue catalog rejected: " + exception.Message); }
                }
            }
            CueAction action_cue;
            if (!Actions.TryGetValue(action, out action_cue) || action_cue.Clips == null || action_cue.Clips.Length == 0)
                return;
            // The volume is clamped twice. With volume 0.5 and a cue Volume of 1.4, Play receives
            // 0.5 × 1 = 0.5, then applies MixVolume for 0.175.
            Play(action_cue.Clips[UnityEngine.Random.Range(0, action_cue.Clips.Length)], volume * Mathf.Clamp01(action_cue.Volume));
            // The pitch stays on the shared source afterwards, so later plain Play calls inherit
            // it until another cue changes it.
            if (_source != null) _source.pitch = UnityEngine.Random.Range(
                Mathf.Clamp(action_cue.PitchMin, 0.5f, 2f), Mathf.Clamp(action_cue.PitchMax, 0.5f, 2f));
        }

        public static AudioClip Find(string name)
        {
            AudioClip cached;
            if (Clips.TryGetValue(name, out cached)) return cached;
            // Cache hits return before this LabIslandProfile sample is opened, so only uncached
            // lookups run inside it.
            using (LabIslandProfile.CollapseSample sample = new LabIslandProfile.CollapseSample(
                LabIslandProfile.CollapseStep.AudioColdWave, true))
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(FortniteAudio).Assembly.Location),
                    "assets", "audio", name + ".wav");
                AudioClip clip = null;
                if (File.Exists(path))
                {
                    try { clip = ReadPcmWave(path); }
                    catch (Exception exception)
                    { Debug.LogWarning("PEAK Building source audio could not load " + name + ": " + exception.Message); }
                }
                // Stored even when null, so a bad or absent file is not retried until Release.
                Clips[name] = clip;
                return clip;
            }
        }
        /// <summary>
        /// Unlike Find, this never reads the disk and reports false both for names never requested
        /// and for failed loads.
        /// </summary>
        internal static bool Cached(string name)
        {
            AudioClip cached;
            return Clips.TryGetValue(name, out cached) && cached != null;
        }

        public static void Play(string name, float volume = 0.20f)
        {
            AudioClip clip = Find(name);
            if (clip == null) return;
            // The source is created lazily on the first successful clip. DontDestroyOnLoad keeps
            // it across scene loads, and a spatialBlend of 0 makes it non-positional.
            if (_source == null)
            {
                _root = new GameObject("Fortnite source tool audio");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _source = _root.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                _source.spatialBlend = 0f;
                _source.dopplerLevel = 0f;
            }
            // If routing fails, the clip is silently skipped.
            if (!PeakAudioRouting.TryRouteSfx(_source)) return;
            _source.PlayOneShot(clip, Mathf.Clamp01(volume * MixVolume));
        }

        public static AudioClip ReadPcmWave(string path)
        {
            byte[] all = File.ReadAllBytes(path);
            // 44 bytes is the size of the RIFF, fmt and data headers together. Files over 64 MiB
            // are rejected before parsing.
            if (all.Length < 44 || all.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Invalid WAV size");
            ushort channels = 0, bits = 0, format = 0;
            int rate = 0, dataOffset = -1, dataLength = 0;
            using (MemoryStream stream = new MemoryStream(all))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("WAV requires RIFF");
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("WAV requires WAVE");
                // Walks the chunks, each with an 8-byte id and length header. A trailing fragment
                // shorter than a header ends the loop.
                while (stream.Position + 8 <= stream.Length)
                {
                    string identifier = new string(reader.ReadChars(4));
                    uint length = reader.ReadUInt32();
                    long next = stream.Position;
                    // Rejects a declared length larger than the bytes left, before any seek relies
                    // on it.
                    if (length > (uint)(stream.Length - next)) throw new InvalidDataException("Truncated WAV chunk");
                    if (identifier == "fmt " && length >= 16)
                    {
                        format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32();
                        // Skips byte rate and block align, which are not needed to decode.
                        reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                    }
                    // If several data chunks exist, the last one wins.
                    if (identifier == "data") { dataOffset = (int)next; dataLength = (int)length; }
                    // Odd-length chunks are followed by one pad byte.
                    stream.Position = next + length + (length & 1);
                }
                bool supportedLayout = channels == 1 || channels == 2 || channels == 4 ||
                    channels == 5 || channels == 6 || channels == 8;
                // The length must hold whole frames. For stereo that is 4 bytes per frame, so 10
                // data bytes would be rejected.
                if (format != 1 || bits != 16 || !supportedLayout || rate < 8000 || rate > 192000 ||
                    dataOffset < 0 || dataLength % (2 * channels) != 0)
                    throw new InvalidDataException("Expected validated 16-bit PCM in a supported speaker layout");
            }
            float[] samples = new float[dataLength / 2];
            for (int index = 0; index < samples.Length; index++)
                samples[index] = (short)(all[dataOffset + index * 2] |
                    (all[dataOffset + index * 2 + 1] << 8)) / 32768f;
            // The samples are interleaved, so the frame count is the sample count divided by the
            // channel count.
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path),
                samples.Length / channels, channels, rate, false);
            if (!clip.SetData(samples, 0))
            {
                UnityEngine.Object.Destroy(clip); throw new InvalidDataException("Unity rejected PCM samples");
            }
            return clip;
        }

        public static void Release()
        {
            // Releases both the AudioSource object and every cached clip, and clears the catalog
            // so cues.json is read again.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _source = null;
            foreach (AudioClip clip in Clips.Values)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            Clips.Clear();
            Actions.Clear();
            _catalogRead = false;
        }
    }
}
