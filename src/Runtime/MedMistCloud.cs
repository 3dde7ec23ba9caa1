/*
 * Replaces the remedy cloud's one-shot sound with a dome mesh and two tracked audio cues. A
 * Harmony prefix intercepts the sound on spawned clouds, and Attach then builds the dome. The dome
 * is sized to the cloud's healing radius and runs for the cloud's RemoveAfterSeconds time. Prepare
 * loads the dome's JSON frame samples, textures and shader once into static fields. Each frame,
 * SetElapsed blends the two nearest samples into the renderer's property block. A static Live set
 * tracks each cloud so Release can stop cues and clear the shared assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime
{
    // Converted original MedCloud dome. The native effect object supplies the
    // original scale, lifetime, and heal area.
    internal sealed class MedMistCloud : MonoBehaviour
    {
        private sealed class Profile
        {
            public int Version { get; set; }
            public Frame[] Frames { get; set; }
            public float[][] MaterialConstants { get; set; }
        }

        private sealed class Frame
        {
            public float[] ColorSnowThick { get; set; }
            public float[] ScaleThickSnow { get; set; }
            public float[] DynMatPar_SnowThick { get; set; }
        }

        internal const string NativeCloud = "HealingPuffShroomSpawn";
        private const string Dome = "SM_MedCloud_DomeSphere_HiRes";
        private static AssetBundle _bundle;
        private static Material _material;
        private static Frame[] _frames;
        private static float _sourceRadius;
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private GameObject _visual;
        private Renderer _renderer;
        private FortniteCuePlayer.CuePlayback _blast, _loop;
        private float _started, _duration;
        internal bool Playing { get { return _loop != null && _loop.Active; } }
        internal FortniteCuePlayer.CuePlayback LoopPlayback { get { return _loop; } }
        internal Renderer DomeRenderer { get { return _renderer; } }
        internal float Duration { get { return _duration; } }
        /// <summary>
        /// Filled in Attach and emptied in OnDestroy or Release.
        /// </summary>
        private static readonly HashSet<MedMistCloud> Live = new HashSet<MedMistCloud>();

        internal static AssetBundle ItemMaterials()
        {
            // The `is null` test only checks whether a bundle reference is held. The following `==
            // null` catches a failed load, which leaves _bundle null so the next call tries the
            // file again.
            if (_bundle is null) _bundle = AssetBundle.LoadFromFile(Path.Combine(FortniteModelLoader.ModelRoot, "..", "item-material.bundle"));
            if (_bundle == null) throw new InvalidDataException("Item material bundle is unavailable");
            return _bundle;
        }

        internal static void Prepare()
        {
            if (_material != null) return;
            string profilePath = Path.Combine(Path.Combine(FortniteModelLoader.ModelRoot, ".."), "audio", "med-mist-dome.json");
            Profile profile = JsonConvert.DeserializeObject<Profile>(File.ReadAllText(profilePath));
            // The checks require 15 finite four-float constants and 65 frames, each with finite
            // samples. The positive ScaleThickSnow rule also rejects zero or negative scales.
            if (profile?.Version != 2 || profile.MaterialConstants?.Length != 15
                || profile.MaterialConstants.Any(f => f == null || f.Length != 4 || f.Any(v => !ChestReplacement.Finite(v)))
                || profile.Frames?.Length != 65 || profile.Frames.Any(f =>
                    f.ColorSnowThick?.Length != 4 || f.ScaleThickSnow?.Length != 3
                    || f.DynMatPar_SnowThick?.Length != 4
                    || f.DynMatPar_SnowThick.Any(v => !ChestReplacement.Finite(v))
                    || f.ColorSnowThick.Any(v => !ChestReplacement.Finite(v))
                    || f.ScaleThickSnow.Any(v => !ChestReplacement.Finite(v) || v <= 0))) throw new InvalidDataException("Cooked Med Mist dome samples are invalid");
            GameObject source = ChestModelPool.Prepare(Dome);
            if (source == null) throw new InvalidDataException("Original Med Mist dome mesh unavailable");
            ImportedModelLifetime lifetime = source.GetComponent<ImportedModelLifetime>();
            // Textures are created linear with mipmaps. The 2×2 size is replaced by the decoded
            // PNG. Each one is added to the model's Owned list before decoding, so it is listed
            // even when decoding fails.
            Texture2D Texture(string name)
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = name };
                lifetime.Owned.Add(tex);
                if (!tex.LoadImage(File.ReadAllBytes(Path.Combine(FortniteModelLoader.ModelRoot, "textures", name + ".png"))))
                    throw new InvalidDataException("Med Mist texture failed to decode");
                return tex;
            }
            // Called for its side effect: it loads the bundle or throws.
            ItemMaterials();
            Shader shader = _bundle?.LoadAsset<Shader>("med_mist_dome");
            if (shader == null || !shader.isSupported)
                throw new InvalidDataException("Med Mist dome shader is unavailable: "
                    + (shader == null ? "missing asset" : shader.name + " passes=" + shader.passCount));
            var material = new Material(shader) { name = "Original MedCloud dome expressions / Unity lighting" };
            lifetime.Owned.Add(material);
            material.SetTexture("_Clouds", Texture("T_Clouds_01"));
            material.SetTexture("_Noise", Texture("Mash_Noise"));
            material.SetTexture("_Frost", Texture("T_Pickaxe_RhombCamo_Perlin"));
            material.SetVectorArray("_Source", profile.MaterialConstants.Select(f => new Vector4(f[0], f[1], f[2], f[3])).ToArray());
            Bounds bounds = source.GetComponent<MeshFilter>().sharedMesh.bounds;
            // The larger horizontal extent is the dome's radius in mesh units. Attach divides the
            // healing range by it, so a 50-unit extent with range 5 gives scale 0.1.
            _sourceRadius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            if (_sourceRadius <= 0) throw new InvalidDataException("Med Mist dome bounds are empty");
            _frames = profile.Frames;
            // Assigned last, so an exception anywhere above leaves _material null and the next
            // Prepare starts over.
            _material = material;
        }

        private static MedMistCloud Attach(GameObject root)
        {
            // Includes inactive children, so repeated sound plays on the same cloud reuse one
            // dome.
            MedMistCloud existing = root.GetComponentInChildren<MedMistCloud>(true);
            if (existing != null) return existing;
            Prepare();
            var lifetime = root.GetComponentsInChildren<RemoveAfterSeconds>(true).FirstOrDefault();
            var aoe = root.GetComponentsInChildren<AOE>(true).FirstOrDefault();
            if (lifetime == null || aoe == null) throw new InvalidOperationException("Native remedy lifetime or healing area is missing");
            // Parenting the dome under the RemoveAfterSeconds object means it goes away with the
            // native cloud.
            GameObject dome = ChestModelPool.Instantiate(Dome, lifetime.transform);
            Renderer renderer = dome.GetComponent<Renderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            var cloud = lifetime.gameObject.AddComponent<MedMistCloud>();
            cloud._visual = dome;
            cloud._renderer = renderer;
            cloud._duration = lifetime.seconds;
            cloud._started = Time.time;
            dome.transform.localPosition = Vector3.zero;
            dome.transform.localScale = Vector3.one * (aoe.range / _sourceRadius);
            foreach (Renderer source in root.GetComponentsInChildren<Renderer>(true))
                if (source != renderer) source.forceRenderingOff = true;
            FortniteCuePlayer.PlayTracked("MedMistDetonate", root.transform.position, FortniteAudio.MixVolume, out cloud._blast);
            FortniteCuePlayer.PlayTracked("MedMistLoop", root.transform.position, FortniteAudio.MixVolume, out cloud._loop);
            Live.Add(cloud);
            cloud.SetElapsed(0);
            return cloud;
        }

        internal void SetElapsed(float seconds)
        {
            if (_visual == null || _frames == null) return;
            // With 65 frames and a 10-second duration, 2.5 seconds maps to position 16, which is
            // exactly frame 16. At or past the duration, the position is 64; first is capped at 63
            // with amount 1, so the last frame is reached without indexing past the array. The
            // 0.01 floor guards a zero duration.
            float source = Mathf.Clamp01(seconds / Mathf.Max(.01f, _duration)) * (_frames.Length - 1);
            int first = Mathf.Min((int)source, _frames.Length - 2);
            float amount = source - first;
            float[] a = _frames[first].ColorSnowThick, b = _frames[first + 1].ColorSnowThick;
            _properties.SetColor("_ParticleColor", Color.Lerp(new Color(a[0], a[1], a[2], a[3]), new Color(b[0], b[1], b[2], b[3]), amount));
            a = _frames[first].DynMatPar_SnowThick; b = _frames[first + 1].DynMatPar_SnowThick;
            _properties.SetVector("_Dynamics", Vector4.Lerp(new Vector4(a[0], a[1], a[2], a[3]), new Vector4(b[0], b[1], b[2], b[3]), amount));
            // Raw elapsed seconds, not clamped to the duration.
            _properties.SetFloat("_SourceTime", seconds);
            _renderer.SetPropertyBlock(_properties);
        }

        private void LateUpdate() { SetElapsed(Time.time - _started); }
        private void OnDisable()
        {
            _loop?.Stop();
            _blast?.Stop();
            if (_visual != null) _visual.SetActive(false);
        }
        private void OnDestroy() { OnDisable(); Live.Remove(this); }
        // Restart, lobby switch, promotion, and disconnect can leave scene spawns
        // alive; release requested effect/cue work without waiting for Unity cleanup.
        internal static void Release()
        {
            // A Unity null check skips clouds already destroyed.
            foreach (MedMistCloud cloud in Live.ToArray()) if (cloud != null) cloud.OnDisable();
            Live.Clear();
            // Unloading with false keeps assets already loaded from the bundle. Clearing the
            // statics makes the next Prepare rebuild everything.
            if (_bundle != null) _bundle.Unload(false);
            _bundle = null;
            _material = null;
            _frames = null;
        }

        // The native remedy cloud's one-shot sound is replaced with the converted
        // dome and its cues; the native effect object and healing area are reused.
        [HarmonyPatch(typeof(SFX_PlayOneShot), "PlayOneShot")]
        private static class Present
        {
            // Suppress the native sound for the remedy cloud and present the
            // converted dome instead, still running the play callbacks.
            private static bool Prefix(SFX_PlayOneShot __instance)
            {
                GameObject root = __instance.transform.root.gameObject;
                // Unity names instantiated copies with a "(Clone)" suffix. Only the spawned remedy
                // cloud matches; every other sound plays normally.
                if (root.name != NativeCloud + "(Clone)") return true;
                try
                {
                    Attach(root);
                    __instance.beforePlayAction?.Invoke();
                    __instance.afterPlayAction?.Invoke();
                    // Returning false skips the native PlayOneShot. If Attach throws, the catch
                    // returns true and the native sound still plays.
                    return false;
                }
                catch (Exception e) { Debug.LogWarning("Med Mist cloud source presentation unavailable: " + e.Message); return true; }
            }
        }
    }
}
