/*
 * Replaces two native objects with authored models through Harmony patches. For items whose loot
 * data lists the beach, the Item Awake postfix hides the original renderers and adds an authored
 * coconut mesh and a CoconutPresentation. Later patches on SetState, cooking, impacts and use then
 * re-pose, tint or re-voice that mesh. Edible coconut halves get the same component without a mesh
 * and only drive the eating cue. For checkpoint campfires, the Campfire Awake postfix swaps
 * renderers and colliders for the burning model with a mesh collider, and LateUpdate switches both
 * to the spent model when the fire's state changes.
 */
namespace PeakFortnite.Runtime;
using System;
using UnityEngine;
using System.Linq;
using HarmonyLib;

/// <summary>
/// Replaces the beach coconut's visual with the authored coconut model and plays
/// its own fall, impact and eating cues, keeping Peak's cook tint.
/// </summary>
internal sealed class CoconutPresentation : MonoBehaviour
{
    internal const string Model = "SM_WholeCoconut";
    private const string EdibleHalf = "Item_Coconut_half";
    internal const string FallCue = "CoconutFall";
    internal const string ImpactCue = "CoconutImpact";
    internal const string EatCue = "CoconutEat";
    /// <summary>
    /// Surface scale while held and while lying in the world. Refresh picks one of the two on every
    /// state change.
    /// </summary>
    internal const float HeldScale = 0.35f, WorldScale = 0.5f;
    /// <summary>
    /// Passed as the eat cue's start delay, so the bite sound begins this many seconds after
    /// primary use starts.
    /// </summary>
    private const float BiteDelay = 0.38220608f;
    /// <summary>
    /// Getter for the Item's private property block. ApplyCookTint writes its tint through this
    /// same block.
    /// </summary>
    private static readonly AccessTools.FieldRef<Item, MaterialPropertyBlock> PropertyBlock =
        AccessTools.FieldRefAccess<Item, MaterialPropertyBlock>("mpb");

    /// <summary>
    /// Matches the edible half by object name, with or without the suffix Unity appends to
    /// instantiated copies.
    /// </summary>
    internal static bool IsEdibleHalf(Item item) => item.name == EdibleHalf ||
        item.name == EdibleHalf + "(Clone)";

    internal FortniteCuePlayer.CuePlayback FallPlayback { get; private set; }
    internal FortniteCuePlayer.CuePlayback EatPlayback => _eatPlayback;
    internal Renderer Surface { get; private set; }

    internal static void Prepare()
    {
        // The held material is attempted only when the pool could prepare the model, and the out
        // value is discarded here.
        if (ChestModelPool.Prepare(Model) != null)
            TryHeldMaterial(out _);
    }

    private static bool TryHeldMaterial(out Material material)
    {
        material = null;
        // Succeeds only when the model data has exactly one material. Its base colour, normal and
        // mask textures are reused under a separate material name for the held surface.
        return FortniteModelLoader.TryData(Model, out SourceModel model) &&
               model.Materials?.Length == 1 &&
               ChestSourceMaterials.TrySurface(new SourceMaterial { Name = "MI_Whole_Coconut_NoShine",
                   BaseColorTexture = model.Materials[0].BaseColorTexture,
                   NormalTexture = model.Materials[0].NormalTexture,
                   MaskTexture = model.Materials[0].MaskTexture }, out material);
    }

    internal void PlayFall()
    {
        try
        {
            // Cue player failures are logged rather than thrown. In that case FallPlayback keeps
            // its previous value.
            FortniteCuePlayer.PlayTracked(FallCue, transform.position,
                FortniteAudio.MixVolume, out FortniteCuePlayer.CuePlayback playback);
            FallPlayback = playback;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Coconut fall audio unavailable: " + exception.Message);
        }
    }

    [HarmonyPatch(typeof(Item), "Awake")]
    private static class Install
    {
        private static void Postfix(Item __instance)
        {
            // Edible halves get the component only for eating cues. They keep their own renderers,
            // and Surface stays null.
            if (IsEdibleHalf(__instance))
            {
                __instance.gameObject.AddComponent<CoconutPresentation>()._item = __instance;
                return;
            }
            // Only items whose loot data includes the beach spawn flag are replaced. All others
            // keep their native look.
            if (!__instance.TryGetComponent(out LootData loot) ||
                (loot.spawnLocations & ItemSpawnLocations.Beach) == 0) return;
            // Collects mesh and skinned renderers, skipping anything named Hand or sitting under a
            // HandVisual, so hand visuals stay drawn.
            Renderer[] original = __instance.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => renderer is MeshRenderer or SkinnedMeshRenderer &&
                    renderer.name != "Hand" && renderer.GetComponentInParent<HandVisual>() == null)
                .ToArray();
            if (original.Length == 0) return;
            GameObject child = null;
            CoconutPresentation presentation = null;
            try
            {
                // A missing model instance or a missing held material becomes an exception, so the
                // catch removes both the component and the child.
                if (!ChestModelPool.TryInstantiateTool(Model, __instance.transform, out child) ||
                    !TryHeldMaterial(out Material held)) throw new InvalidOperationException(
                    "The authored coconut mesh or material is missing.");
                // The native centre is taken from the item's mainRenderer when it is among the
                // collected renderers, and otherwise from the first one collected.
                Renderer native = original.Contains(__instance.mainRenderer)
                    ? __instance.mainRenderer : original[0];
                presentation = __instance.gameObject.AddComponent<CoconutPresentation>();
                presentation._item = __instance;
                // Centre of the native renderer's local bounds, converted through world space into
                // the item's local space. This is where the original mesh visually sat.
                presentation._nativeCenter = __instance.transform.InverseTransformPoint(
                    native.transform.TransformPoint(native.localBounds.center));
                presentation.Surface = child.GetComponent<MeshRenderer>();
                // The instantiated model's own material serves as the world look. Refresh swaps
                // between it and the held material.
                presentation._worldMaterial = presentation.Surface.sharedMaterial;
                presentation._heldMaterial = held;
                presentation.Refresh();
                if (__instance.TryGetComponent(out ItemCooking cooking))
                    presentation.ApplyCookTint(cooking.timesCookedLocal);
                // Anything that reads the item's mainRenderer from here on gets the replacement
                // surface.
                __instance.mainRenderer = presentation.Surface;
                // forceRenderingOff hides the originals without disabling or destroying them. This
                // happens only after every earlier step has succeeded.
                foreach (Renderer source in original) source.forceRenderingOff = true;
            }
            catch (Exception exception)
            {
                // Either object may still be null depending on where the failure happened. The
                // original renderers stay visible, because they are hidden only at the end of the
                // try.
                if (presentation != null) Destroy(presentation);
                if (child != null) Destroy(child);
                Debug.LogWarning("Original Fortnite coconut unavailable: " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    private static class SetState
    {
        private static void Postfix(Item __instance)
        {
            if (__instance.TryGetComponent(out CoconutPresentation presentation))
                presentation.Refresh();
        }
    }

    /// <summary>
    /// Hides the replacement surface while Peak first sets up its cooked look,
    /// then tints the replacement with the cook colour.
    /// </summary>
    [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.UpdateCookedBehavior))]
    private static class CookTint
    {
        /// <summary>
        /// Acts only while ___setup is false and the surface is active. The surface is then
        /// deactivated and handed to the Finalizer through __state.
        /// </summary>
        private static void Prefix(ItemCooking __instance, bool ___setup,
            out GameObject __state)
        {
            __state = null;
            if (___setup || !__instance.TryGetComponent(out CoconutPresentation presentation) ||
                presentation.Surface == null ||
                !presentation.Surface.gameObject.activeSelf) return;
            __state = presentation.Surface.gameObject;
            __state.SetActive(false);
        }

        /// <summary>
        /// Reapplies the tint after every cooked-behaviour update, using the item's local cook
        /// count.
        /// </summary>
        private static void Postfix(ItemCooking __instance)
        {
            if (__instance.TryGetComponent(out CoconutPresentation presentation) &&
                presentation.Surface != null)
                presentation.ApplyCookTint(__instance.timesCookedLocal);
        }

        /// <summary>
        /// Harmony runs the Finalizer even when the original method throws, so a surface hidden by
        /// the Prefix comes back either way.
        /// </summary>
        private static void Finalizer(GameObject __state)
        {
            if (__state != null) __state.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(ItemImpactSFX), "OnCollisionEnter")]
    private static class Impact
    {
        private static void Prefix(ItemImpactSFX __instance,
            out SFX_Instance[] __state)
        {
            __state = null;
            // Only a loose coconut qualifies: it needs a replacement surface, a rig, no holder and
            // an impact speed above 4.
            if (!__instance.TryGetComponent(out CoconutPresentation presentation) ||
                presentation.Surface == null || presentation._item.rig == null ||
                presentation._item.holderCharacter != null || __instance.vel <= 4f) return;
            // A still-active impact cue is reused instead of starting another. The native sound is
            // left alone only when no cue is active and a new one fails to start.
            if (presentation._impactPlayback?.Active != true &&
                !FortniteCuePlayer.PlayTracked(ImpactCue, presentation.transform.position,
                    FortniteAudio.MixVolume, out presentation._impactPlayback))
                return;
            // The native impact list is swapped for an empty array for this one call and restored
            // by the Finalizer.
            __state = __instance.impact;
            __instance.impact = [];
        }
        private static void Finalizer(ItemImpactSFX __instance, SFX_Instance[] __state)
        {
            if (__state != null) __instance.impact = __state;
        }
    }

    /// <summary>
    /// Silences Peak's native use sound while the coconut's own bite cue is playing.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.FinishCastPrimary))]
    private static class NativeEatingSound
    {
        private static void Prefix(Item __instance, out SFX_Instance __state)
        {
            __state = null;
            // Mutes the native use sound only while this component holds an eat playback, meaning
            // a bite cue was started and has not been finished or cancelled.
            if (!__instance.TryGetComponent(out CoconutPresentation presentation) ||
                presentation._eatPlayback == null ||
                !__instance.TryGetComponent(out ItemUseFeedback feedback)) return;
            // sfxUsed is cleared for the duration of FinishCastPrimary and put back by the
            // Finalizer, even if that call throws.
            __state = feedback.sfxUsed;
            feedback.sfxUsed = null;
        }

        private static void Finalizer(Item __instance, SFX_Instance __state)
        {
            if (__state != null && __instance.TryGetComponent(out ItemUseFeedback feedback))
                feedback.sfxUsed = __state;
        }
    }

    /// <summary>
    /// _nativeCenter is in the item's local space. _worldMaterial is the instantiated model's
    /// material and _heldMaterial the one built by TryHeldMaterial.
    /// </summary>
    private Item _item;
    private Vector3 _nativeCenter;
    private Material _worldMaterial, _heldMaterial;
    private FortniteCuePlayer.CuePlayback _eatPlayback;
    private FortniteCuePlayer.CuePlayback _impactPlayback;

    private void Start()
    {
        // Eating events are wired only for edible halves, which are the instances without a
        // replacement surface.
        if (Surface != null) return;
        _item.OnPrimaryStarted += StartEating;
        _item.OnPrimaryCancelled += CancelEating;
        _item.OnPrimaryFinishedCast += FinishEating;
    }

    private void StartEating()
    {
        // Stops any cue from an earlier use first, so two bite sounds never overlap. A new cue
        // starts only while the item is held.
        CancelEating();
        if (_item.itemState == ItemState.Held)
            FortniteCuePlayer.PlayTracked(EatCue, transform.position,
                FortniteAudio.MixVolume, out _eatPlayback, startDelay: BiteDelay);
    }

    /// <summary>
    /// Drops the reference without stopping the cue, so the bite sound plays to its end and the
    /// native mute no longer applies.
    /// </summary>
    private void FinishEating() => _eatPlayback = null;

    private void CancelEating()
    {
        _eatPlayback?.Stop();
        _eatPlayback = null;
    }

    private void OnDisable() => CancelEating();

    private void OnDestroy()
    {
        // Uses Unity's null check, so unsubscribing is skipped when the item is missing or already
        // destroyed.
        if (_item == null) return;
        _item.OnPrimaryStarted -= StartEating;
        _item.OnPrimaryCancelled -= CancelEating;
        _item.OnPrimaryFinishedCast -= FinishEating;
    }

    private void ApplyCookTint(int count)
    {
        // Writes the cook colour into the item's own property block and applies that block to the
        // replacement surface.
        MaterialPropertyBlock block = PropertyBlock(_item);
        block.SetColor("_BaseColor", ItemCooking.GetCookColor(count));
        Surface.SetPropertyBlock(block);
    }

    private void Refresh()
    {
        bool held = _item.itemState == ItemState.Held;
        // Leaving the held state stops a pending bite cue, for halves and whole coconuts alike.
        if (!held) CancelEating();
        if (Surface == null) return;
        float scale = held ? HeldScale : WorldScale;
        // The world pose tilts the mesh 30 degrees about X. The held pose uses no rotation.
        Quaternion orientation = held ? Quaternion.identity :
            Quaternion.Euler(30f, 0f, 0f);
        Transform visual = Surface.transform;
        visual.localScale = Vector3.one * scale;
        // Places the scaled, rotated bounds centre on _nativeCenter. For example, a bounds centre
        // of (0, 0.2, 0) held at scale 0.35 with no rotation gives an offset of (0, 0.07, 0), so
        // localPosition becomes _nativeCenter - (0, 0.07, 0).
        visual.SetLocalPositionAndRotation(_nativeCenter - orientation *
            (Surface.localBounds.center * scale), orientation);
        Surface.sharedMaterial = held ? _heldMaterial : _worldMaterial;
    }
}

/// <summary>
/// Replaces the checkpoint campfire's mesh and collision with the original
/// Cozy Campfire model, switching mesh, materials and body to the spent model
/// when the native fire is spent.
/// </summary>
internal sealed class CozyCampfirePresentation : MonoBehaviour
{
    /// <summary>
    /// Shared by every campfire. Index 0 holds the burning model and index 1 the spent one.
    /// </summary>
    private static readonly Mesh[] Meshes = new Mesh[2];
    private static readonly Material[][] Materials = new Material[2][];
    private Campfire _native;
    private MeshFilter _filter;
    private bool _spent;
    /// <summary>
    /// Lowest point of the original active solid colliders, in the campfire's local space. Apply
    /// rests the mesh's bottom on it.
    /// </summary>
    private float _floor;

    internal Renderer Surface { get; private set; }
    internal MeshCollider Body { get; private set; }

    internal static void Prepare()
    {
        // Returns at once when both meshes are cached, so the call each campfire install makes
        // only loads the models the first time.
        if (Meshes.All(mesh => mesh != null)) return;
        for (int index = 0; index < 2; index++)
        {
            string name = index == 0 ? "CozyCampfire" : "CozyCampfire_Spent";
            // A missing model throws. The install's catch turns this into a warning and leaves the
            // native campfire untouched.
            GameObject source = ChestModelPool.Prepare(name) ?? throw new InvalidOperationException(
                "Original campfire mesh is missing: " + name);
            Meshes[index] = source.GetComponent<MeshFilter>().sharedMesh;
            Materials[index] = source.GetComponent<Renderer>().sharedMaterials;
            // Bakes non-convex collision data ahead of time for the mesh that the MeshCollider
            // later uses.
            Physics.BakeMesh(Meshes[index].GetEntityId(), false);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Awake")]
    private static class Install
    {
        private static void Postfix(Campfire __instance)
        {
            if (!Checkpoint(__instance)) return;
            Collider[] originalColliders = __instance.GetComponentsInChildren<Collider>(true);
            // Prefers an enabled, active solid collider as the template for layer, physics
            // material and contact offset, and falls back to any solid one.
            Collider collider = originalColliders.FirstOrDefault(c => !c.isTrigger &&
                c.enabled && c.gameObject.activeInHierarchy) ??
                originalColliders.FirstOrDefault(c => !c.isTrigger);
            // Skipped when there is no solid collider to copy from or when the campfire sits under
            // a Rigidbody.
            if (collider == null || __instance.GetComponentInParent<Rigidbody>() != null) return;
            MeshRenderer[] renderers =
                __instance.GetComponentsInChildren<MeshRenderer>(true);
            GameObject child = null;
            try
            {
                CozyCampfirePresentation.Prepare();
                Collider[] floorColliders = originalColliders.Where(c => !c.isTrigger &&
                    c.enabled && c.gameObject.activeInHierarchy).ToArray();
                // With no active solid collider, the floor defaults to the local origin. Colliders
                // whose lowest points map to local y -0.05 and 0.1 give a floor of -0.05.
                float floor = floorColliders.Length == 0 ? 0f : floorColliders.Min(c =>
                    __instance.transform.InverseTransformPoint(c.bounds.min).y);
                child = ChestModelPool.Instantiate("CozyCampfire", __instance.transform);
                // The collider lives on a child of the visual, so it follows the offset that Apply
                // sets on the visual.
                var physicalChild = new GameObject("Source campfire physical surface")
                { layer = collider.gameObject.layer };
                physicalChild.transform.SetParent(child.transform, false);
                MeshCollider physical = physicalChild.AddComponent<MeshCollider>();
                physical.sharedMesh = Meshes[0];
                physical.sharedMaterial = collider.sharedMaterial;
                physical.contactOffset = collider.contactOffset;
                CozyCampfirePresentation pres = __instance.gameObject.AddComponent<CozyCampfirePresentation>();
                pres._native = __instance;
                pres._filter = child.GetComponent<MeshFilter>();
                pres._floor = floor;
                pres.Surface = child.GetComponent<Renderer>();
                pres.Body = physical;
                pres.Apply();
                // mainRenderer is private on Campfire, so reflection points it at the replacement
                // surface.
                AccessTools.Field(typeof(Campfire), "mainRenderer").SetValue(__instance, pres.Surface);
                foreach (MeshRenderer renderer in renderers)
                    renderer.forceRenderingOff = true;
                foreach (Collider original in originalColliders)
                {
                    // Disabled right away because Destroy only removes them at the end of the
                    // frame. Until then they would collide alongside the new body.
                    original.enabled = false;
                    Destroy(original);
                }
            }
            catch (Exception exception)
            {
                // Removes the instantiated model. The original renderers and colliders are changed
                // only at the end of the try.
                if (child != null) Destroy(child);
                Debug.LogWarning("Original Cozy Campfire unavailable: " + exception.Message);
            }
        }
    }

    private void Apply()
    {
        _spent = _native.state == Campfire.FireState.Spent;
        int index = _spent ? 1 : 0;
        _filter.sharedMesh = Meshes[index];
        Surface.sharedMaterials = Materials[index];
        Body.sharedMesh = Meshes[index];
        // Shifts the visual and its collider child so the mesh's lowest point sits on _floor. A
        // floor of -0.1 and a mesh bounds minimum of -0.3 give a local y of 0.2.
        _filter.transform.localPosition = Vector3.up *
            (_floor - Meshes[index].bounds.min.y);
    }

    private void LateUpdate()
    {
        // Checks the native state every frame and rebuilds only when it crosses into or out of
        // Spent.
        if ((_native.state == Campfire.FireState.Spent) != _spent) Apply();
    }

    /// <summary>
    /// Requires the name Campfire, with or without the clone suffix, and excludes any campfire
    /// inside an Item hierarchy.
    /// </summary>
    internal static bool Checkpoint(Campfire native) => native is { name:
        "Campfire" or "Campfire(Clone)" } && native.GetComponentInParent<Item>() == null;
}
