/*
 * Swaps a balloon item's look between a pooled pickup model while it lies on the ground and its
 * own renderers otherwise, and swaps the tie sounds for a tracked cue. A postfix on Item.Awake
 * adds the component, places the pickup replica and records each native renderer's initial
 * forceRenderingOff flag. A postfix on Item.SetState calls Refresh after every state change. A
 * prefix and finalizer pair on cooking hides the replica during one-shot setup, and another pair
 * on Action_Balloon.RunAction plays the attach cue and empties balloonTie until the action ends.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class BalloonPresentation : MonoBehaviour
{
    internal const string Pickup = "SK_Gadget_Balloon_Pickup";
    internal const string Deployed = "SK_Weapon_Flotation_Balloon";
    internal const string AttachCue = "BalloonAttach";
    /// <summary>
    /// Applied uniformly to the replica and also to its bounds centre when the replica is
    /// positioned.
    /// </summary>
    internal const float PickupScale = 1.25f;
    private Item _item;
    private Renderer _nativeMain;
    private Renderer[] _native;
    /// <summary>
    /// Per native renderer, its forceRenderingOff flag as found at install, so leaving the ground
    /// restores that flag rather than turning every renderer on.
    /// </summary>
    private bool[] _nativeOff;

    internal Renderer PickupSurface { get; private set; }
    /// <summary>
    /// Written by AttachSound each time the attach cue starts; this code only stores it.
    /// </summary>
    internal FortniteCuePlayer.CuePlayback AttachPlayback { get; private set; }

    /// <summary>
    /// Prepares pool entries for both models, the deployed balloon's authored track and the pop
    /// presentation.
    /// </summary>
    internal static void Prepare()
    {
        ChestModelPool.Prepare(Pickup);
        ChestModelPool.Prepare(Deployed);
        TiedBalloonPresentation.PrepareDeployment();
        BalloonPopPresentation.Prepare();
    }

    private void Refresh()
    {
        // Native state decides the replica: the pickup model on the ground, the
        // native renderers otherwise.
        bool grounded = _item.itemState == ItemState.Ground;
        PickupSurface.gameObject.SetActive(grounded);
        // Grounded hides every native renderer; otherwise each gets its snapshot back, so one that
        // started hidden stays hidden in hand.
        for (int i = 0; i < _native.Length; i++) _native[i].forceRenderingOff = grounded || _nativeOff[i];
        // Points the item's main renderer at whichever surface is visible.
        _item.mainRenderer = grounded ? PickupSurface : _nativeMain;
    }

    [HarmonyPatch(typeof(Item), nameof(Item.Awake))]
    private static class Install
    {
        private static void Postfix(Item __instance)
        {
            // Only items with a Balloon and a main renderer; the UnityEngine.Object casts use
            // Unity's equality, which also treats destroyed objects as null.
            if (!__instance.TryGetComponent(out Balloon _) || (UnityEngine.Object)__instance.mainRenderer == (UnityEngine.Object)null) return;
            // Includes inactive children, keeps mesh and skinned renderers, and drops anything
            // named "Hand" or under a HandVisual.
            Renderer[] native = [.. __instance.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => renderer is MeshRenderer or SkinnedMeshRenderer && renderer.name != "Hand" && renderer.GetComponentInParent<HandVisual>() == null)];
            if (native.Length == 0) return;
            GameObject model = null;
            try
            {
                // When the pool has no model, nothing is added and the item keeps its native look.
                if (!ChestModelPool.TryInstantiateTool(Pickup, __instance.transform, out model)) return;
                MeshRenderer surface = model.GetComponent<MeshRenderer>();
                // The main renderer anchors placement when it is among the collected renderers;
                // otherwise the first one does.
                Renderer anchor = native.Contains(__instance.mainRenderer) ? __instance.mainRenderer : native[0];
                // The anchor's bounds centre, taken to world space and back into the item's local
                // space.
                Vector3 pivot = __instance.transform.InverseTransformPoint(anchor.transform.TransformPoint(anchor.localBounds.center));
                Quaternion rotation = UnityEngine.Quaternion.Euler(20f, 0f, 0f);
                model.transform.localScale = Vector3.one * PickupScale;
                // Puts the replica's scaled, tilted bounds centre on the pivot: a surface centre
                // of (0, 0.4, 0) becomes (0, 0.5, 0) at scale 1.25, is rotated 20° about X, then
                // subtracted from the pivot.
                model.transform.SetLocalPositionAndRotation(pivot - rotation * (surface.localBounds.center * PickupScale), rotation);
                BalloonPresentation presentation = __instance.gameObject.AddComponent<BalloonPresentation>();
                presentation._item = __instance;
                presentation._nativeMain = __instance.mainRenderer;
                presentation._native = native;
                presentation._nativeOff = native.Select(renderer => renderer.forceRenderingOff).ToArray();
                presentation.PickupSurface = surface;
                // Applies the current state right away instead of waiting for the first SetState.
                presentation.Refresh();
            }
            catch (Exception error)
            {
                if ((UnityEngine.Object)model != (UnityEngine.Object)null) Destroy(model);
                Debug.LogWarning($"Original Fortnite Balloon pickup unavailable: {error.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    private static class SetState
    {
        private static void Postfix(Item __instance)
        {
            if (__instance.TryGetComponent(out BalloonPresentation presentation)) presentation.Refresh();
        }
    }

    [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.UpdateCookedBehavior))]
    private static class NativeCookRenderers
    {
        // Before the one-shot setup runs, hide the pickup surface so setup only
        // sees the native renderers, then show it again afterwards.
        private static void Prefix(ItemCooking __instance, bool ___setup, out GameObject __state)
        {
            __state = null;
            // Acts only before the one-shot setup has run and while the replica is currently
            // shown.
            if (___setup || !__instance.TryGetComponent(out BalloonPresentation presentation) ||
                !presentation.PickupSurface.gameObject.activeSelf) return;
            __state = presentation.PickupSurface.gameObject;
            __state.SetActive(false);
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so the replica is always shown
        /// again.
        /// </summary>
        private static void Finalizer(GameObject __state)
        {
            if ((UnityEngine.Object)__state != (UnityEngine.Object)null) __state.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(Action_Balloon), nameof(Action_Balloon.RunAction))]
    private static class AttachSound
    {
        // The native tie sounds are swapped out for the duration of the action
        // and restored afterwards, also when the action throws.
        private static void Prefix(Action_Balloon __instance, out (CharacterBalloons Refs, SFX_Instance[] Authored) __state)
        {
            __state = default;
            Item item = __instance.balloon?.item;
            CharacterBalloons refs = item?.holderCharacter?.refs?.balloons;
            // If the cue cannot be played, the native tie sounds are left untouched.
            if ((UnityEngine.Object)refs == (UnityEngine.Object)null || !item.TryGetComponent(out BalloonPresentation presentation) ||
                !FortniteCuePlayer.PlayTracked(AttachCue, refs.transform.position, FortniteAudio.MixVolume, out FortniteCuePlayer.CuePlayback playback)) return;
            presentation.AttachPlayback = playback;
            __state = (refs, refs.balloonTie);
            // An empty array leaves the native code nothing to play.
            refs.balloonTie = Array.Empty<SFX_Instance>();
        }

        private static void Finalizer((CharacterBalloons Refs, SFX_Instance[] Authored) __state)
        {
            if ((UnityEngine.Object)__state.Refs != (UnityEngine.Object)null) __state.Refs.balloonTie = __state.Authored;
        }
    }
}
