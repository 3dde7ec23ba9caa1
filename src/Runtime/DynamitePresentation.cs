/*
 * Replaces the dynamite item's own renderers with two pooled models, one shown while held and one
 * otherwise. A Harmony postfix on Item.Awake loads both models from ChestModelPool, adds this
 * component and fits each model so its wick point lands on the native sparks position. Any failure
 * there destroys whatever was created and logs a warning, leaving the native renderers visible. A
 * postfix on Item.SetState then switches which model is active and points the item's mainRenderer
 * at it. Prepare asks the pool to prepare both model names.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

sealed class DynamitePresentation : MonoBehaviour
{
    internal const string Prefab = "Dynamite";
    internal const string HeldModel = "TNT_Bundle";
    internal const string PickupModel = "SM_TNT_Bundle";
    /// <summary>
    /// Wick points in each model's local space; Fit maps them onto the native sparks, and Wick
    /// turns the current one back into world space.
    /// </summary>
    static readonly Vector3 HeldWick = new(0.123f, 0.322f, -0.019f);
    static readonly Vector3 PickupWick = new(0.122f, 0.322f, -0.019f);
    Item _item;
    SkinnedMeshRenderer _held;
    MeshRenderer _ground;
    internal Renderer Surface => _item.itemState == ItemState.Held
        ? (Renderer)_held : _ground;
    internal Vector3 Wick => Surface.transform.TransformPoint(
        _item.itemState == ItemState.Held ? HeldWick : PickupWick);
    internal static void Prepare()
    {
        ChestModelPool.Prepare(HeldModel);
        ChestModelPool.Prepare(PickupModel);
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    static class Install
    {
        static void Postfix(Item __instance)
        {
            if (!__instance.TryGetComponent(out Dynamite dynamite)) return;
            // Takes mesh and skinned renderers under the item, including inactive ones, but skips
            // any named Hand or under a HandVisual, so hands stay visible once the rest is hidden.
            var original = __instance.GetComponentsInChildren<Renderer>(true)
                .Where(r => (r is MeshRenderer or SkinnedMeshRenderer)
                    && r.name != "Hand"
                    && r.GetComponentInParent<HandVisual>() == null)
                .ToArray();
            if (original.Length == 0) return;
            GameObject held = null;
            GameObject ground = null;
            DynamitePresentation presentation = null;
            try
            {
                // Any missing model or renderer throws, so one catch handles load failures and the
                // anchor failure thrown by Initialize alike.
                if (!ChestModelPool.TryInstantiateTool(
                        HeldModel, __instance.transform, out held)
                    || !ChestModelPool.TryInstantiateTool(
                        PickupModel, __instance.transform, out ground)
                    || !held.TryGetComponent(out SkinnedMeshRenderer skinned)
                    || !ground.TryGetComponent(out MeshRenderer mesh))
                    throw new InvalidDataException(
                        "Original Dynamite held or pickup mesh could not load");
                presentation = __instance.gameObject
                    .AddComponent<DynamitePresentation>();
                presentation.Initialize(
                    __instance, dynamite, skinned, mesh, original);
            }
            catch (Exception error)
            {
                // Native renderers are hidden only at the end of Initialize, so after this cleanup
                // the item keeps its native look.
                if (presentation != null) Destroy(presentation);
                if (held != null) Destroy(held);
                if (ground != null) Destroy(ground);
                Debug.LogWarning("Original Dynamite unavailable: " + error.Message);
            }
        }
    }

    void Initialize(
        Item item,
        Dynamite dynamite,
        SkinnedMeshRenderer held,
        MeshRenderer ground,
        Renderer[] native)
    {
        var leftHandle = item.transform.Find("Hand_L");
        var rightHandle = item.transform.Find("Hand_R");
        if (dynamite.sparks == null || leftHandle == null || rightHandle == null)
            throw new InvalidDataException(
                "Native Dynamite wick or grip anchors are unavailable");
        // Puts the sparks position in item-local space, the same space as the local positions of
        // the Hand_L and Hand_R children.
        var nativeWick = item.transform.InverseTransformPoint(
            dynamite.sparks.transform.position);
        // Midpoint of the two handles, moved 0.15 along local forward; handles at (-0.1,0,0) and
        // (0.1,0,0) give a grip of (0,0,0.15).
        var grip = (leftHandle.localPosition + rightHandle.localPosition) * 0.5f
            + Vector3.forward * 0.15f;
        Fit(held.transform, HeldWick, grip, nativeWick);
        Fit(ground.transform, PickupWick, grip, nativeWick);
        _item = item; _held = held; _ground = ground;
        RefreshSurface();
        foreach (var renderer in native) renderer.forceRenderingOff = true;
    }

    static void Fit(
        Transform model,
        Vector3 sourceWick,
        Vector3 grip,
        Vector3 wick)
    {
        // The model is placed at grip and rotated and scaled so grip plus its transformed wick
        // point equals the native wick; the fixed -90° yaw is applied before the alignment
        // rotation.
        var target = wick - grip;
        var fixMesh = Quaternion.Euler(0, -90, 0);
        var rotation = Quaternion.FromToRotation(fixMesh * sourceWick, target)
            * fixMesh;
        model.SetLocalPositionAndRotation(grip, rotation);
        // Scale is multiplied, not set, so it builds on the pooled model's own scale; the held
        // wick length is about 0.345, so a grip-to-wick distance of 0.69 doubles it.
        model.localScale *= target.magnitude / sourceWick.magnitude;
    }

    [HarmonyPatch(typeof(Item), "SetState")]
    static class PresentationState
    {
        static void Postfix(Item __instance)
        {
            // Runs after every SetState on any Item; items without this component are skipped.
            if (__instance.TryGetComponent(out DynamitePresentation presentation))
                presentation.RefreshSurface();
        }
    }

    void RefreshSurface()
    {
        // Exactly one model is active, and mainRenderer always follows the active one.
        bool held = _item.itemState == ItemState.Held;
        _held.gameObject.SetActive(held);
        _ground.gameObject.SetActive(!held);
        _item.mainRenderer = Surface;
    }
}
