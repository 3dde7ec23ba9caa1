/*
 * Replaces the native Torch's visible mesh and fire loop with imported models and cues, and swaps
 * the umbrella for a model with two poses. Harmony patches on Item.Awake install the presentation
 * components. The torch's visual component aims its model along the line from grip to flame and
 * drives emission from the lantern light. Its audio component follows the lantern's lit state
 * through patched lighting, instance-data and network-read paths, and during a drop a
 * thread-static source and guid let the new torch take over the old one's playing cues. The
 * umbrella shares closed and open render meshes and collision hulls across instances and swaps
 * them when the parasol's open state changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime
{
    // Original Torch model/audio and Fortnite Umbrella in its authored open/closed poses.
    internal sealed class TorchPresentation : MonoBehaviour
    {
        internal const ushort ItemId = 109;
        internal const string Prefab = "Torch";
        internal const string Model = "Handheld_Torch_Gadget_Handheld_Torch_LOD0";
        /// <summary>
        /// PalmDepth moves each hand anchor along its own up axis before the two anchors are
        /// averaged into the grip point.
        /// </summary>
        internal const float Scale = 0.9f; private const float PalmDepth = .095f;
        /// <summary>
        /// The red component above 1 makes an HDR emission; ApplyEmission uses it only while the
        /// lantern light is on and writes black otherwise.
        /// </summary>
        internal static readonly Color EmberColor = new Color(2.5f, .25f, 0);
        /// <summary>
        /// Flame point in the model's own space; Initialize scales it and places it on the native
        /// fire particle.
        /// </summary>
        private static readonly Vector3 Wick = new Vector3(0,.535f,0);
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Reads the Item's private mpb block, so the emission color is written into the same block
        /// the item already uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<Item, MaterialPropertyBlock> ItemPropertyBlock = AccessTools.FieldRefAccess<Item, MaterialPropertyBlock>("mpb");
        internal SkinnedMeshRenderer Surface { get; private set; }
        internal Vector3 WickPosition => Surface.transform.TransformPoint(Wick);
        internal static void Prepare() => ChestModelPool.Prepare(Model);
        private Item _item; private Lantern _lantern; private bool _lit;

        [HarmonyPatch(typeof(Item), nameof(Item.Awake))]
        private static class Install
        {
            private static void Postfix(Item __instance)
            {
                // Acts only on the Torch prefab or its clones with ID 109 that also carry a
                // Lantern; every other item leaves Awake unchanged.
                if (__instance.itemID != ItemId || (__instance.name != Prefab && __instance.name != Prefab + "(Clone)") || !__instance.TryGetComponent(out Lantern lantern)) return;
                // Without the stock mesh there is nothing to hide, so the native torch is left as
                // it is.
                MeshRenderer stock = __instance.transform.Find("Torch/Cube")?.GetComponent<MeshRenderer>();
                if (stock == null) return; GameObject owner = null; TorchPresentation presentation = null;
                try
                {
                    // The replacement must expose an emission color and an emission map for
                    // ApplyEmission to light it; if either is missing this throws into the cleanup
                    // below.
                    if (!ChestModelPool.TryInstantiateTool(Model, __instance.transform, out owner) || !owner.TryGetComponent(out SkinnedMeshRenderer source) || source.sharedMaterial == null || !source.sharedMaterial.HasProperty(Emission) || source.sharedMaterial.GetTexture("_EmissionMap") == null)
                        throw new InvalidDataException("The original Torch mesh could not load");
                    presentation = __instance.gameObject.AddComponent<TorchPresentation>(); presentation.Initialize(__instance, lantern, stock, source);
                    // An audio failure is logged on its own and keeps the visual replacement in
                    // place.
                    try { TorchAudio.Attach(__instance, lantern); } catch (Exception error) { Debug.LogWarning("Original Torch audio unavailable: " + error.Message); }
                }
                catch (Exception error)
                {
                    // Cleanup removes whatever was created before the failure, so the native torch
                    // stays.
                    if (presentation != null) UnityEngine.Object.Destroy(presentation);
                    if (owner != null) UnityEngine.Object.Destroy(owner); Debug.LogWarning("Original Torch unavailable: " + error.Message);
                }
            }
        }

        private void Initialize(Item item, Lantern lantern, MeshRenderer stock, SkinnedMeshRenderer source)
        {
            // Both hand anchors, the flame and the light are required because the model's pose and
            // lit state are derived from them.
            Transform hand = item.transform.Find("Hand_L"), second = item.transform.Find("Hand_R");
            if (hand == null || second == null || lantern.fireParticle == null || lantern.lanternLight == null) throw new InvalidDataException("Native Torch grip, flame or light is unavailable");
            Vector3 fire = item.transform.InverseTransformPoint(lantern.fireParticle.transform.position);
            // Example: hands at (-0.1,0,0) and (0.1,0,0), both with identity rotation, give a grip
            // of (0,0.095,0).
            Vector3 grip = (hand.localPosition + hand.localRotation * (Vector3.up * PalmDepth) + second.localPosition + second.localRotation * (Vector3.up * PalmDepth)) * .5f;
            // Turns the model's up axis to point from the grip toward the flame.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, (fire - grip).normalized);
            source.transform.localScale = Vector3.one * Scale;
            // Places the model so its scaled, rotated wick lands on the fire point; with no
            // rotation and scale 0.9 the model origin sits 0.4815 below the flame.
            source.transform.SetLocalPositionAndRotation(fire - rotation * (Wick * Scale), rotation);
            source.gameObject.layer = stock.gameObject.layer;
            // _lit starts from the light's current state, so the first ApplyEmission matches
            // whether the torch is already burning.
            _item = item; _lantern = lantern; Surface = source; _lit = lantern.lanternLight.gameObject.activeSelf;
            ApplyEmission(); stock.forceRenderingOff = true; item.mainRenderer = source;
        }
        private void OnEnable()
        {
            // When re-enabled with the light on and fuel data true, any flame or light particles
            // that stopped emitting are restarted.
            if (_lantern != null && _lantern.lanternLight.gameObject.activeSelf && _lantern.HasData(DataEntryKey.Fuel) && _lantern.GetData<BoolItemData>(DataEntryKey.Fuel).Value)
            {
                if (!_lantern.fireParticle.isEmitting) _lantern.fireParticle.Play();
                if (_lantern.lightParticle != null && !_lantern.lightParticle.isEmitting) _lantern.lightParticle.Play();
            }
        }
        private void LateUpdate()
        {
            // Emission is reapplied only when the light's active state changes, not every frame.
            if (_lantern == null) return; bool lit = _lantern.lanternLight.gameObject.activeSelf;
            if (lit != _lit) { _lit = lit; ApplyEmission(); }
        }
        private void ApplyEmission() { MaterialPropertyBlock block = ItemPropertyBlock(_item); block.SetColor(Emission, _lit ? EmberColor : Color.black); Surface.SetPropertyBlock(block); }
    }
    internal sealed class TorchAudio : MonoBehaviour
    {
        internal const string IgnitionCue = "TorchIgnition";
        internal const string LoopCue = "TorchFireLoop";
        internal const float LoopFade = .5f;
        private const float MotionPeriod = .1f;
        /// <summary>
        /// Set only for the duration of a drop RPC; being static per thread, they let the dropped
        /// torch's audio hand its cues to the newly spawned item.
        /// </summary>
        [ThreadStatic] private static TorchAudio _throwSource;
        [ThreadStatic] private static Guid _throwId;
        /// <summary>
        /// Bound delegate for Lantern's non-public lit getter.
        /// </summary>
        private static readonly Func<Lantern, bool> ReadLit = AccessTools.MethodDelegate<Func<Lantern, bool>>(AccessTools.PropertyGetter(typeof(Lantern), "lit"));
        internal FortniteCuePlayer.CuePlayback Ignition { get; private set; }
        internal FortniteCuePlayer.CuePlayback Loop { get; private set; }
        /// <summary>
        /// Starts at 0.6, the lowest volume the loop modulation allows.
        /// </summary>
        internal float MotionSpeed { get; private set; } = .6f;
        internal AudioSource StockLoop => _stockLoop;
        private Item _item; private Lantern _lantern; private AudioSource _stockLoop;
        private FortniteCuePlayer.CuePlayback _fading; private bool _wasLit;
        private Vector3 _previousForward; private float _smoothedVelocity; private float _nextMotion; private int _ignitionFrame = -1;

        internal static void Attach(Item item, Lantern lantern)
        {
            AudioSource stock = lantern.lanternLight.GetComponent<AudioSource>();
            // Attaches only when the stock source is the looping, play-on-awake fireplace clip;
            // otherwise the torch keeps its native sound.
            if (stock == null || stock.clip == null || stock.clip.name != "Au_Fireplace" || !stock.loop || !stock.playOnAwake) return;
            TorchAudio behaviour = item.gameObject.AddComponent<TorchAudio>();
            // Refresh runs at once, so a torch that is already lit starts its loop.
            behaviour._item = item; behaviour._lantern = lantern; behaviour._stockLoop = stock; behaviour.Refresh();
        }
        private void OnEnable() { if (_lantern != null) Refresh(); }
        private void OnDisable()
        {
            // Clearing _wasLit makes the next Refresh treat a lit lantern as a new transition and
            // start the loop again.
            _wasLit = false;
            // The component being dropped keeps its cues so the new item can adopt them; the drop
            // finalizer stops them if it doesn't.
            if (_throwSource == this) return;
            // When only this component is disabled on an active object, the stock fire loop comes
            // back if the lantern is still lit.
            StopImmediately(); if (gameObject.activeInHierarchy && _stockLoop != null && ReadLit(_lantern)) RestoreStockLoop();
        }
        private void StopImmediately()
        {
            Ignition?.Stop(); Loop?.Stop(); _fading?.Stop(); _fading = null; Loop = Ignition = null;
        }
        private void Refresh()
        {
            if (!isActiveAndEnabled) return;

            bool lit = ReadLit(_lantern);
            // Only transitions act, so repeated calls from the lighting, data and network patches
            // with an unchanged state do nothing.
            if (lit == _wasLit) return;
            _wasLit = lit;
            if (lit) StartLoop();
            else
            {
                // Going out stops the ignition at once but fades the loop over LoopFade; a loop
                // still fading from an earlier transition is cut first.
                Ignition?.Stop(); Ignition = null;
                _fading?.Stop(); _fading = Loop;
                _fading?.FadeOut(LoopFade); Loop = null;
            }
        }
        private bool TryPlay(string action, bool loop, out FortniteCuePlayer.CuePlayback playback)
        {
            playback = null;
            // Cues need the game's SFX player and its mixer group; returning false sends the
            // caller to its fallback.
            if (SFX_Player.instance == null || SFX_Player.instance.defaultMixerGroup == null) return false;
            try
            {
                if (!FortniteCuePlayer.PlayTracked(action, _stockLoop.transform.position, FortniteAudio.MixVolume, out playback, loopOnly: loop)) return false;
                // Attaching to the stock source's transform makes the cue follow the torch as it
                // moves.
                playback.Attach(_stockLoop.transform);
                return true;
            }
            catch (Exception error) { playback?.Stop(); playback = null; Debug.LogWarning("Original Torch cue unavailable: " + error.Message); return false; }
        }
        private void StartLoop()
        {
            _fading?.Stop(); _fading = null;
            // An already active loop keeps playing; re-lighting during a fade-out cuts the fading
            // cue above and starts a new one.
            if (Loop?.Active == true) return;
            // If the loop cue can't play, the stock fireplace source plays instead.
            if (!TryPlay(LoopCue, true, out FortniteCuePlayer.CuePlayback playback)) { RestoreStockLoop(); return; }
            // _previousForward at zero makes the first turn value 1, since its dot product with
            // any direction is 0.
            Loop = playback; MotionSpeed = .6f; _smoothedVelocity = 0; _previousForward = Vector3.zero; _nextMotion = Time.time + MotionPeriod;
            Loop.BeginFadeIn(LoopFade); Loop.SetModulation(MotionSpeed, 1); SuppressStockLoop();
        }
        private void SuppressStockLoop() { _stockLoop.Stop(); _stockLoop.enabled = false; }
        private void RestoreStockLoop()
        {
            if (_stockLoop.enabled) return;
            _stockLoop.enabled = true;
            if (_stockLoop.gameObject.activeInHierarchy && !_stockLoop.isPlaying) _stockLoop.Play();
        }

        private void LateUpdate()
        {
            // Modulation is recomputed at most once every MotionPeriod seconds.
            if (Loop == null || Time.time < _nextMotion) return;
            // A loop that ended on its own hands playback back to the stock source.
            if (!Loop.Active) { Loop = null; RestoreStockLoop(); return; }

            _nextMotion = Time.time + MotionPeriod;

            Character holder = _item.itemState == ItemState.Held ? _item.holderCharacter : null;
            Rigidbody anchor = holder != null ? holder.refs.hip.GetComponent<Rigidbody>() : _item.rig;
            // Speed comes from the holder's hip while held, otherwise from the item's own
            // rigidbody, scaled by 100 into the 0.4–600 range mapped below.
            float speed = anchor != null ? anchor.linearVelocity.magnitude * 100 : 0;
            // Eases toward the new speed; at 60 frames per second each update moves about 8% of
            // the way.
            _smoothedVelocity = Mathf.Lerp(_smoothedVelocity, speed, Time.deltaTime * 5);
            // turn is 0 when facing is unchanged and 1 after a right-angle turn.
            Vector3 forward = transform.forward; float turn = 1 - Mathf.Abs(Vector3.Dot(forward, _previousForward)); _previousForward = forward;
            // Example: a smoothed value of 300 maps to about 0.5 of the range, giving a traversal
            // of roughly 0.85.
            float traversal = Mathf.Lerp(.4f, 1.3f, Mathf.InverseLerp(.4f, 600, _smoothedVelocity));
            // Blends by frame delta, not by MotionPeriod: turn 0 with a deltaTime of 0.016 gives
            // 0.24.
            float motion = Mathf.Lerp(turn, 1.5f, Time.deltaTime * 10);
            MotionSpeed = Mathf.Max(traversal, motion);
            // Volume is limited to 0.6–1.5 but pitch only to 0.95–1.1, so motion mostly shifts
            // volume.
            Loop.SetModulation(Mathf.Clamp(MotionSpeed, .6f, 1.5f), Mathf.Clamp(MotionSpeed, .95f, 1.1f));
        }
        private void AdoptThrow(TorchAudio previous)
        {
            // Only a playing loop is taken; nulling the previous fields keeps its OnDisable or the
            // drop finalizer from stopping the moved cues.
            if (previous.Loop?.Active != true) return;
            Loop = previous.Loop; Ignition = previous.Ignition; previous.Loop = previous.Ignition = null;
            Loop.Attach(_stockLoop.transform); Ignition?.Attach(_stockLoop.transform);
            MotionSpeed = previous.MotionSpeed; _previousForward = previous._previousForward;
            _smoothedVelocity = previous._smoothedVelocity; _nextMotion = previous._nextMotion; SuppressStockLoop();
        }
        private bool TryStartIgnition()
        {
            // The cast prefix and the LightLantern bridge can both ask for ignition in one frame;
            // the second request reuses the first cue.
            if (Ignition?.Active == true && _ignitionFrame == Time.frameCount) return true;
            if (!isActiveAndEnabled || !TryPlay(IgnitionCue, false, out FortniteCuePlayer.CuePlayback playback)) return false;
            Ignition?.Stop(); Ignition = playback; _ignitionFrame = Time.frameCount; return true;
        }
        private static void PlayNativeTransition(SFX_Instance sound, Vector3 position, Lantern lantern)
        {
            // Only the lantern's light sound is replaced, and only when the ignition cue starts;
            // any other sound, or a failed cue, uses the native play.
            if (sound == lantern.lightSFX && lantern.TryGetComponent(out TorchAudio audio) && audio.TryStartIgnition()) return;
            sound.Play(position);
        }

        [HarmonyPatch(typeof(Item), nameof(Item.FinishCastPrimary))]
        private static class NativeCastFeedback
        {
            private static void Prefix(Item __instance, out (ItemUseFeedback surface, SFX_Instance sound) __state)
            {
                __state = default;
                // Acts only while the torch is unlit, so this cast is the one that lights it.
                if (!__instance.TryGetComponent(out TorchAudio audio) || ReadLit(audio._lantern) || !__instance.TryGetComponent(out ItemUseFeedback feedback)) return;
                if (feedback.sfxUsed == null || feedback.sfxUsed.name != "SFXI Equip Torch 3" || !audio.TryStartIgnition()) return;
                // Clearing sfxUsed keeps the native equip sound from playing over the ignition
                // cue; the feedback and its sound are recorded in __state.
                __state = (feedback, feedback.sfxUsed); feedback.sfxUsed = null;
            }
        }
        [HarmonyPatch(typeof(Lantern), nameof(Lantern.LightLantern))]
        private static class Transition
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();
                MethodInfo native = AccessTools.Method(typeof(SFX_Instance), nameof(SFX_Instance.Play), new[] { typeof(Vector3) });
                MethodInfo bridge = AccessTools.Method(typeof(TorchAudio), nameof(PlayNativeTransition));
                // Expects exactly two SFX_Instance.Play(Vector3) calls; with any other count the
                // method is left unpatched.
                if (code.Count(instruction => instruction.Calls(native)) != 2) return code;
                List<CodeInstruction> patched = new List<CodeInstruction>(code.Count + 2);
                foreach (CodeInstruction instruction in code)
                {
                    if (!instruction.Calls(native)) { patched.Add(instruction); continue; }
                    // The sound and position are already on the stack, so loading the Lantern as a
                    // third argument matches PlayNativeTransition's parameters; labels move to the
                    // load so jumps still reach the whole call.
                    CodeInstruction receiver = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    patched.Add(receiver); instruction.opcode = OpCodes.Call; instruction.operand = bridge; patched.Add(instruction);
                }
                return patched;
            }
            /// <summary>
            /// Refreshing after lighting picks up the lantern's new lit state.
            /// </summary>
            private static void Postfix(Lantern __instance) { if (__instance.TryGetComponent(out TorchAudio audio)) audio.Refresh(); }
        }
        [HarmonyPatch(typeof(Item), nameof(Item.SetItemInstanceDataRPC))]
        private static class InstanceData
        {
            private static void Postfix(Item __instance, ItemInstanceData instanceData)
            {
                if (!__instance.TryGetComponent(out TorchAudio audio)) return;
                // Adoption needs a drop in progress, a different component, the dropped instance's
                // guid and a lit lantern.
                if (_throwSource is not null && !ReferenceEquals(_throwSource, audio) && instanceData?.guid == _throwId && ReadLit(audio._lantern)) audio.AdoptThrow(_throwSource);
                audio.Refresh();
            }
        }
        [HarmonyPatch(typeof(Lantern), nameof(Lantern.OnPhotonSerializeView))]
        private static class Replicated
        {
            /// <summary>
            /// Only incoming data refreshes, since a received update may change the lit state.
            /// </summary>
            private static void Postfix(Lantern __instance, PhotonStream stream) { if (!stream.IsWriting && __instance.TryGetComponent(out TorchAudio audio)) audio.Refresh(); }
        }
        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemRpc))]
        private static class NativeThrow
        {
            private static void Prefix(Character ___character, ItemInstanceData itemInstanceData, out (TorchAudio source, Guid id) __state)
            {
                // The outer values are saved so a nested drop restores them.
                __state = (_throwSource, _throwId);
                Item item = ___character.data.currentItem; _throwSource = item != null ? item.GetComponent<TorchAudio>() : null;
                _throwId = itemInstanceData?.guid ?? Guid.Empty;
            }
            private static void Finalizer((TorchAudio source, Guid id) __state)
            {
                // As a finalizer this runs even if the drop throws, restoring the outer state.
                TorchAudio source = _throwSource; _throwSource = __state.source; _throwId = __state.id;
                // is not null tests the reference, while == null uses Unity's destroyed check: a
                // source destroyed or disabled during the drop stops whatever it still holds, and
                // adopted cues were already cleared from it.
                if (source is not null && (source == null || !source.isActiveAndEnabled)) source.StopImmediately();
            }
        }
    }
    internal sealed class UmbrellaPresentation : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is closed and 1 is open; Prepare builds these once and all umbrellas share them.
        /// </summary>
        private static readonly Mesh[] Render = new Mesh[2], Hull = new Mesh[2];
        private Parasol _native; private MeshFilter _filter; private MeshCollider _collider; private bool _open;
        internal Renderer Surface { get; private set; }

        [HarmonyPatch(typeof(Item), nameof(Item.Awake))]
        private static class Install
        {
            /// <summary>
            /// Runs before Item.Awake so that Awake registers the one source hull as the item's
            /// collider; any failure removes the folded model and keeps the native umbrella.
            /// </summary>
            private static void Prefix(Item __instance)
            {
                // The second check keeps a repeated Awake from installing the model twice.
                if (!__instance.TryGetComponent(out Parasol parasol) || __instance.TryGetComponent(out UmbrellaPresentation _)) return;
                Collider[] originals = __instance.GetComponentsInChildren<Collider>(true);
                // A solid collider is preferred as the template for layer and material.
                Collider original = originals.FirstOrDefault(c => !c.isTrigger) ?? originals.FirstOrDefault();
                if (original == null) return;
                GameObject model = null;
                try
                {
                    Prepare();
                    model = ChestModelPool.Instantiate("VictoryUmbrella_Closed", __instance.transform);
                    // The collider starts on the closed hull and takes its layer and material from
                    // the original collider.
                    MeshCollider collider = SourceItemCollider.Create(model, Hull[0], original);
                    UmbrellaPresentation body = __instance.gameObject.AddComponent<UmbrellaPresentation>();
                    body._native = parasol; body._filter = model.GetComponent<MeshFilter>(); body._collider = collider; body.Surface = model.GetComponent<Renderer>();
                    // The pose follows the parasol's current state, so an umbrella that spawns
                    // open shows the open meshes.
                    body.Apply(parasol.isOpen);
                    // Stock renderers are hidden, not destroyed; hand visuals keep rendering.
                    foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
                        if (renderer != body.Surface && renderer.name != "Hand" && renderer.GetComponentInParent<HandVisual>() == null) renderer.forceRenderingOff = true;
                    SourceItemCollider.Replace(__instance, originals, collider);
                }
                catch (Exception error)
                {
                    // Cleanup removes the partial component and the model, leaving the native
                    // umbrella.
                    if (__instance.TryGetComponent(out UmbrellaPresentation partial)) Destroy(partial);
                    if (model != null) Destroy(model); Debug.LogWarning("Original Victory Umbrella unavailable: " + error.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Item), nameof(Item.Awake))]
        private static class PickupCenter
        {
            private static void Postfix(Item __instance)
            {
                // mainRenderer is pointed at the umbrella model once Awake has run; items without
                // a presentation keep their value.
                if (__instance.TryGetComponent(out UmbrellaPresentation body)) __instance.mainRenderer = body.Surface;
            }
        }
        internal static void Prepare()
        {
            // Both poses must be loaded to skip; if the open pose fails, the next call builds both
            // again.
            if (Render[0] != null && Render[1] != null) return;
            for (int poseIndex = 0; poseIndex < 2; poseIndex++)
            {
                string asset = "VictoryUmbrella_" + (poseIndex == 0 ? "Closed" : "Open");
                GameObject prefab = ChestModelPool.Prepare(asset);
                SourceModel source;
                // Each pose needs its render prefab and its separate collision data; a missing one
                // aborts the install.
                if (prefab == null || !FortniteModelLoader.TryData(asset + "_Collision", out source))
                    throw new InvalidOperationException("Original umbrella pose is missing: " + asset);
                Render[poseIndex] = prefab.GetComponent<MeshFilter>().sharedMesh;
                Mesh hull = FortniteModelLoader.MakeMesh(source, Vector3.zero);
                // The hull is added to the prefab's owned list and baked as convex before any
                // collider uses it.
                prefab.GetComponent<ImportedModelLifetime>().Owned.Add(hull); Physics.BakeMesh(hull.GetEntityId(), true);
                Hull[poseIndex] = hull;
            }
        }
        private void Apply(bool open)
        {
            _open = open;
            // Swaps the render mesh and collision hull together, so the visible shape and the
            // physical shape always match.
            _filter.sharedMesh = Render[open ? 1 : 0];
            _collider.sharedMesh = Hull[open ? 1 : 0];
        }
        /// <summary>
        /// Polls the parasol every frame and swaps meshes only when its open state changes.
        /// </summary>
        private void LateUpdate() { if (_native.isOpen != _open) Apply(_native.isOpen); }
    }
}
