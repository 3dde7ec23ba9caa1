/*
 * Replaces the visible model of the lollipop item with the ID 44 with a pooled berry mesh and
 * plays a tracked eating cue during primary use. The Install patch runs after Item.Awake, adds
 * this component and calls Bind, which records ground and held poses, hides the stock renderer and
 * subscribes to the item's state and primary-use events. RefreshPose switches the berry between
 * the stock mesh's center and the midpoint between the two hand anchors whenever the state
 * changes. The Cooking patch reapplies the cook tint after each cooked-behavior update, and
 * CompletionSound clears the item's used sound while the eating cue is still playing.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>Fortnite's spicy berry on PEAK's lollipop, with its own consumption cue.</summary>
internal sealed class SlapBerryPresentation : MonoBehaviour
{
    internal const ushort ItemId = 44;
    internal const string Prefab = "Lollipop";
    internal const string Model = "SM_SpicyBerry";
    internal const string EatCue = "SlapBerryEat";
    internal const float Scale = 1.2f;
    internal const float PalmDepth = 0.095f;
    internal const float BitePhase = 0.81863546f;
    internal MeshRenderer Surface { get; private set; }
    internal FortniteCuePlayer.CuePlayback Playback { get; private set; }
    private Item _item;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Gives direct access to the Item's private property block field, so the cook tint can be
    /// written into it and applied to the berry renderer.
    /// </summary>
    private static readonly AccessTools.FieldRef<Item, MaterialPropertyBlock> PropertyBlock =
        AccessTools.FieldRefAccess<Item, MaterialPropertyBlock>("mpb");
    private Vector3 _groundCenter, _heldCenter;
    private Quaternion _heldRotation;

    internal static void Prepare()
    {
        ChestModelPool.Prepare(Model, null);
        FortniteCuePlayer.ValidateAction(EatCue);
    }

    private void Bind(Item item, MeshRenderer stock, MeshRenderer berry, Transform left, Transform right)
    {
        _item = item; Surface = berry;
        // Converts the stock mesh's bounds center into the item's local space, so on the ground
        // the berry sits where the lollipop body was.
        _groundCenter = item.transform.InverseTransformPoint(stock.transform.TransformPoint(stock.localBounds.center));
        var a = item.transform.InverseTransformPoint(left.TransformPoint(Vector3.up * PalmDepth));
        var b = item.transform.InverseTransformPoint(right.TransformPoint(Vector3.up * PalmDepth));
        _heldCenter = (a + b) * 0.5f;
        // The held pose sits between two points that lie PalmDepth along each hand anchor's up
        // axis, and it turns the berry's up axis to run from the left point to the right.
        _heldRotation = Quaternion.FromToRotation(Vector3.up, b - a);
        berry.gameObject.layer = stock.gameObject.layer;
        berry.transform.localScale = Vector3.one * Scale;
        RefreshPose();
        if (item.TryGetComponent(out ItemCooking cooking)) ApplyCookTint(cooking.timesCookedLocal);
        item.OnStateChange += OnStateChange;
        item.OnPrimaryStarted += BeginEating;
        item.OnPrimaryCancelled += CancelEating;
        item.OnPrimaryFinishedCast += FinishEating;
        // Makes the berry the item's main renderer, then hides the stock mesh with
        // forceRenderingOff instead of deactivating it; this is the last step, so an earlier
        // failure leaves the lollipop visible.
        item.mainRenderer = berry;
        stock.forceRenderingOff = true;
    }

    private void RefreshPose()
    {
        bool held = _item.itemState == ItemState.Held;
        var rotation = held ? _heldRotation : Quaternion.identity;
        var center = held ? _heldCenter : _groundCenter;
        // Offsets the berry so that its scaled bounds center lands on the target center. With a
        // bounds center of (0, 0.1, 0) on the ground, the local position is the ground center
        // minus (0, 0.12, 0).
        Surface.transform.SetLocalPositionAndRotation(center - rotation * (Surface.localBounds.center * Scale), rotation);
    }

    private void OnStateChange(ItemState state)
    {
        // Leaving the held state stops any eating cue before the pose switches back.
        if (state != ItemState.Held) CancelEating();
        RefreshPose();
    }
    private void BeginEating()
    {
        // Any earlier playback is stopped first, so at most one eating cue is tracked at a time.
        CancelEating();
        // The cue offset is the primary use time scaled by BitePhase. If the item is not held or
        // the cue fails to start, Playback stays null.
        if (_item.itemState != ItemState.Held ||
            !FortniteCuePlayer.PlayTracked(EatCue, transform.position, FortniteAudio.MixVolume,
                out var playback, _item.usingTimePrimary * BitePhase)) return;
        Playback = playback;
        Playback.Attach(transform);
    }
    /// <summary>
    /// Drops the reference without calling Stop, so a cue that finished casting plays to its end.
    /// </summary>
    private void FinishEating() => Playback = null;
    private void CancelEating() { Playback?.Stop(); Playback = null; }
    private void OnDisable() => CancelEating();
    private void OnDestroy()
    {
        // _item is still null when Bind never ran, and then there are no subscriptions to remove.
        if (_item == null) return;
        _item.OnStateChange -= OnStateChange;
        _item.OnPrimaryStarted -= BeginEating;
        _item.OnPrimaryCancelled -= CancelEating;
        _item.OnPrimaryFinishedCast -= FinishEating;
    }

    private void ApplyCookTint(int count)
    {
        var block = PropertyBlock(_item);
        block.SetColor(BaseColor, ItemCooking.GetCookColor(count));
        Surface.SetPropertyBlock(block);
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class Install
    {
        private static void Postfix(Item __instance)
        {
            // Accepts only ID 44 on an object named like the prefab or its clone, and bails out
            // without changes if the stock mesh or either hand anchor is missing.
            if (__instance.itemID != ItemId ||
                (__instance.name != Prefab && __instance.name != Prefab + "(Clone)")) return;
            var stockMesh = __instance.transform.Find("Lollipop/Cube")?.GetComponent<MeshRenderer>();
            var left = __instance.transform.Find("Hand_L");
            var right = __instance.transform.Find("Hand_R");
            if (stockMesh == null || left == null || right == null) return;
            GameObject mesh = null;
            SlapBerryPresentation presentation = null;
            try
            {
                // A missing pool model, a missing renderer or a material whose name lacks the
                // expected ordinal prefix all end up in the same catch path through this
                // exception.
                if (!ChestModelPool.TryInstantiateTool(Model, __instance.transform, out mesh) ||
                    !mesh.TryGetComponent(out MeshRenderer berry) ||
                    !berry.sharedMaterial.name.StartsWith("MI_SpicyBerry original", System.StringComparison.Ordinal))
                    throw new System.InvalidOperationException("The original berry mesh or material is unavailable.");
                presentation = __instance.gameObject.AddComponent<SlapBerryPresentation>();
                presentation.Bind(__instance, stockMesh, berry, left, right);
            }
            catch (System.Exception ex)
            {
                // Removes the partly bound component and the spawned mesh; because Bind unhides
                // nothing until its last line, the stock lollipop stays in use.
                if (presentation != null) Object.Destroy(presentation);
                if (mesh != null) Object.Destroy(mesh);
                Debug.LogWarning("Original Fortnite Slap Berry unavailable: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ItemCooking), "UpdateCookedBehavior")]
    private static class Cooking
    {
        private static void Prefix(ItemCooking __instance, bool ___setup, out GameObject __state)
        {
            __state = null;
            // Acts only after setup has finished and only while the berry is active, keeping the
            // berry object inactive for the duration of UpdateCookedBehavior.
            if (___setup || !__instance.TryGetComponent(out SlapBerryPresentation berry) ||
                !berry.Surface.gameObject.activeSelf) return;
            __state = berry.Surface.gameObject;
            __state.SetActive(false);
        }
        private static void Postfix(ItemCooking __instance)
        {
            // Runs after every update, so the berry's tint follows the local cook count even when
            // the prefix left the berry active.
            if (__instance.TryGetComponent(out SlapBerryPresentation berry)) berry.ApplyCookTint(__instance.timesCookedLocal);
        }
        /// <summary>
        /// Harmony finalizers run even when the patched method throws, so a berry hidden by the
        /// prefix is always reactivated.
        /// </summary>
        private static void Finalizer(GameObject __state)
        {
            if (__state != null) __state.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    private static class CompletionSound
    {
        private static void Prefix(Item __instance, out (ItemUseFeedback feedback, SFX_Instance sfx) __state)
        {
            __state = default;
            // Acts only while a started eating cue is still playing; the feedback component and
            // its sound are kept in the state tuple before sfxUsed is cleared for the original
            // method.
            if (!__instance.TryGetComponent(out SlapBerryPresentation berry) ||
                berry.Playback == null || berry.Playback.Stopped ||
                !__instance.TryGetComponent(out ItemUseFeedback feedback)) return;
            __state = (feedback, feedback.sfxUsed);
            feedback.sfxUsed = null;
        }
    }
}
