/*
 * Replaces the scout effigy item's look with a pooled reboot card model and gives it a convex
 * collider baked from the card's collision mesh. Prepare builds and caches that hull once. Harmony
 * postfixes then rebuild the item after AddPhysics, point its main renderer at the card during
 * Awake when the marker component is present, and dress the build preview through
 * RebootCardPreview. Failures are logged as warnings and not rethrown, so the patched methods
 * still return normally.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

/// <summary>
/// Replaces the effigy item's visual with the reboot card model at a fixed larger scale and gives it a
/// baked collision hull from the card's collision mesh.
/// </summary>
internal sealed class RebootCardPresentation : MonoBehaviour
{
    internal const string Model = "RebootCard";
    internal const string Collision = "RebootCard_Collision";
    internal const float CardScale = 1.45f;
    internal Renderer Surface { get; private set; }

    private static Mesh _hull;

    internal static void Prepare()
    {
        if (_hull != null) return;
        var root = ChestModelPool.Prepare(Model, null);
        if (root == null || !FortniteModelLoader.TryData(Collision, out var data))
            throw new InvalidOperationException("Original Reboot Card unavailable");
        var mesh = FortniteModelLoader.MakeMesh(data, Vector3.zero);
        // Registering the mesh in the model root's Owned list ties its lifetime to the imported
        // model.
        root.GetComponent<ImportedModelLifetime>().Owned.Add(mesh);
        // Bakes the mesh as convex (second argument true) in advance, before any collider uses it.
        Physics.BakeMesh(mesh.GetEntityId(), true);
        _hull = mesh;
    }

    [HarmonyPatch(typeof(Item), nameof(Item.AddPhysics))]
    private static class Install
    {
        private static void Postfix(Item __instance)
        {
            // Handles only scout effigies with at least one collider; the !(?.Length > 0) form
            // also rejects a null array.
            if (!__instance.TryGetComponent<ScoutEffigy>(out _) || !(__instance.colliders?.Length > 0)) return;
            // These lists are taken before the card is instantiated, so they hold only the item's
            // own colliders and renderers, and the new card is neither replaced nor hidden.
            var originalColliders = __instance.GetComponentsInChildren<Collider>(true);
            // Prefers the first solid collider as the reference for placement, falling back to the
            // first entry.
            var original = __instance.colliders.FirstOrDefault(c => c != null && !c.isTrigger) ?? __instance.colliders[0];
            var renderers = __instance.GetComponentsInChildren<MeshRenderer>(true);
            GameObject visual = null;
            try
            {
                Prepare();
                visual = ChestModelPool.Instantiate(Model, __instance.transform);
                visual.transform.localScale *= CardScale;
                // Places the card so the scaled hull's centre lands on the reference collider's
                // centre in item space, raised by 0.045.
                visual.transform.localPosition = __instance.transform.InverseTransformPoint(original.bounds.center)
                    - _hull.bounds.center * CardScale + Vector3.up * .045f;
                var collider = SourceItemCollider.Create(visual, _hull, original);
                __instance.gameObject.AddComponent<RebootCardPresentation>().Surface = visual.GetComponent<Renderer>();
                // The original renderers stay enabled but are hidden; hand visuals keep rendering.
                foreach (var source in renderers)
                    if (source.GetComponentInParent<HandVisual>() == null && source.name != "Hand") source.forceRenderingOff = true;
                // The colliders are swapped last, once the card and its collider exist.
                SourceItemCollider.Replace(__instance, originalColliders, collider);
            }
            catch (Exception ex)
            {
                // Only the card instance is removed on failure, and the exception is not rethrown.
                if (visual != null) UnityEngine.Object.Destroy(visual);
                Debug.LogWarning($"Original Reboot Card unavailable: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class PickupCenter
    {
        private static void Postfix(Item __instance)
        {
            // Takes effect only when the card component is already present as Awake finishes.
            if (__instance.TryGetComponent<RebootCardPresentation>(out var card)) __instance.mainRenderer = card.Surface;
        }
    }

    [HarmonyPatch(typeof(Constructable), nameof(Constructable.TryUpdatePreview))]
    private static class Preview
    {
        private static void Postfix(Constructable __instance)
        {
            // The marker component stops this from running again for the same preview object.
            if (!(__instance is ScoutEffigy) || __instance.currentPreview == null
                || __instance.currentPreview.GetComponent<RebootCardPreview>() != null) return;
            try
            {
                RebootCardPreview.Install(__instance.currentPreview);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Original Reboot Card unavailable: {ex.Message}");
            }
        }
    }
}

internal sealed class RebootCardPreview : MonoBehaviour
{
    internal static void Install(ConstructablePreview preview)
    {
        // The marker is added first so an install that fails partway is not repeated every frame.
        preview.gameObject.AddComponent<RebootCardPreview>();
        RebootCardPresentation.Prepare();
        // Distinct keeps a target shared by both states from getting two cards.
        var targets = new[] { preview.enableIfValid, preview.enableIfInvalid }.Distinct();
        foreach (var target in targets)
        {
            var renderers = target.GetComponentsInChildren<Renderer>(true);
            // Reuses the preview's own material, so the card shows the same valid or invalid look.
            var material = renderers.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
            var visual = ChestModelPool.Instantiate("RebootCard", target.transform);
            var filter = visual.GetComponent<MeshFilter>();
            // Rest the card on the preview origin at the same absolute scale as the held item.
            visual.transform.SetPositionAndRotation(preview.transform.position + Vector3.up * (-filter.sharedMesh.bounds.min.y * RebootCardPresentation.CardScale),
                preview.transform.rotation);
            var lossyScale = visual.transform.lossyScale;
            // Dividing CardScale by the current world scale on each axis cancels the scaling
            // inherited from the parents.
            visual.transform.localScale = new Vector3(RebootCardPresentation.CardScale / lossyScale.x,
                RebootCardPresentation.CardScale / lossyScale.y, RebootCardPresentation.CardScale / lossyScale.z);
            if (material != null) visual.GetComponent<Renderer>().sharedMaterial = material;
            foreach (var renderer in renderers) renderer.forceRenderingOff = true;
        }
        foreach (var collider in preview.GetComponentsInChildren<Collider>(true))
        {
            // Disabled first because Destroy only takes effect at the end of the frame. Disabling
            // removes the collider from physics at once.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }
    }
}
