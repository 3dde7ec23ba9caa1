/*
 * Gives items with ID 27 a pooled bottle model, a liquid mesh with a shared shader material and a
 * baked convex hull collider, then drives that bottle's sounds. A Harmony postfix on AddPhysics
 * calls Prepare to build the static hull and material, instantiates the bottle, hides the old
 * renderers, adds this component and swaps the collider. The component tracks one drink cue at a
 * time through the item's primary, consume and state events. Other patches read the component to
 * pick the main renderer, swap base impact sounds for the juice cue, clear the use sound while a
 * drink cue runs and play an equip cue on entering Held.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>Replaces the energy drink with the original bottle and liquid, and plays its drink, discard, impact and equip cues.</summary>
    internal sealed class SlapJuicePresentation : MonoBehaviour
    {
        internal const string Bottle = "Energy_Drink_Gadget";
        internal const string Collision = "SlapJuice_Collision";
        const float BottleScale = 1.25f;

        /// <summary>
        /// Shared by every bottle and built once by Prepare; each is added to the Owned list of the
        /// pooled model it came with.
        /// </summary>
        static Mesh _hull;
        static Material _liquid;

        Item _item;
        FortniteCuePlayer.CuePlayback _drink;
        /// <summary>
        /// Set by the AddPhysics patch; PickupCenter copies it into the item's mainRenderer.
        /// </summary>
        internal Renderer Surface { get; private set; }
        internal Renderer LiquidSurface { get; private set; }
        internal FortniteCuePlayer.CuePlayback DrinkPlayback => _drink;

        void Start()
        {
            _item = GetComponent<Item>();
            // Fail early if the drink cue is missing rather than at drink time.
            FortniteCuePlayer.ValidateAction("SlapJuiceDrink");
            _item.OnPrimaryStarted += Drink;
            _item.OnPrimaryCancelled += CancelDrink;
            _item.OnConsumed += Discard;
            _item.OnStateChange += OnItemStateChange;
        }

        void Drink()
        {
            // Stops any earlier cue first, so at most one tracked drink cue exists per bottle.
            CancelDrink();
            if (isActiveAndEnabled && _item.itemState == ItemState.Held &&
                FortniteCuePlayer.PlayTracked("SlapJuiceDrink", transform.position, FortniteAudio.MixVolume, out _drink))
                _drink.Attach(transform);
        }

        void CancelDrink()
        {
            _drink?.Stop();
            _drink = null;
        }

        void OnItemStateChange(ItemState state)
        {
            // Dropping, stashing or any other state than Held ends the drink cue.
            if (state != ItemState.Held) CancelDrink();
        }

        void Discard()
        {
            CancelDrink();
            FortniteCuePlayer.Play("SlapJuiceDiscard", transform.position, FortniteAudio.MixVolume);
        }

        void OnDisable() => CancelDrink();

        void OnDestroy()
        {
            CancelDrink();
            // _item is null when the component is destroyed before Start ran, so there are no
            // handlers to remove.
            if (_item == null) return;
            _item.OnPrimaryStarted -= Drink;
            _item.OnPrimaryCancelled -= CancelDrink;
            _item.OnConsumed -= Discard;
            _item.OnStateChange -= OnItemStateChange;
        }

        internal static void Prepare()
        {
            // _hull is assigned last, so a Prepare that threw part-way is retried on the next
            // call.
            if (_hull != null) return;
            var bottle = ChestModelPool.Prepare(Bottle);
            if (bottle == null || !FortniteModelLoader.TryData(Collision, out var shape))
                throw new InvalidOperationException("Original Slap Juice bottle is unavailable");
            var hull = FortniteModelLoader.MakeMesh(shape, Vector3.zero);
            bottle.GetComponent<ImportedModelLifetime>().Owned.Add(hull);
            // Bakes the hull as convex collision data up front.
            Physics.BakeMesh(hull.GetEntityId(), true);
            var liquid = ChestModelPool.Prepare(Bottle + "_FullBottle");
            if (liquid == null) throw new InvalidOperationException("Original Slap Juice liquid mesh is missing");
            var shader = MedMistCloud.ItemMaterials().LoadAsset<Shader>("slap_juice_liquid");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("Slap Juice liquid shader is unavailable");
            var mesh = liquid.GetComponent<MeshFilter>().sharedMesh;
            var bounds = mesh.bounds;
            var material = new Material(shader) {name = "Original Slap Juice liquid inputs / Unity volume approximation"};
            // Passes the liquid mesh's vertical extent to the shader, e.g. bounds from y -0.1 to
            // 0.2 give (-0.1, 0.2, 0, 0).
            material.SetVector("_Bounds", new Vector4(bounds.min.y, bounds.max.y, 0f, 0f));
            liquid.GetComponent<ImportedModelLifetime>().Owned.Add(material);
            _liquid = material;
            _hull = hull;
        }

        [HarmonyPatch(typeof(Item), "AddPhysics")]
        static class Install
        {
            static void Postfix(Item __instance)
            {
                // Only ID 27 with exactly one collider that is a MeshCollider is changed; a null
                // colliders array also returns here.
                if (__instance.itemID != 27 || __instance.colliders?.Length != 1 ||
                    __instance.colliders[0] is not MeshCollider source) return;
                // Gathered before the bottle is parented under the item, so the new bottle's
                // renderers are not hidden below.
                var old = __instance.GetComponentsInChildren<MeshRenderer>(true);
                GameObject result = null;
                try
                {
                    Prepare();
                    if (!ChestModelPool.TryInstantiateTool(Bottle, __instance.transform, out result)) return;
                    var surface = source.GetComponent<Renderer>();
                    // Falls back to the collider's bounds when the old mesh has no renderer.
                    var anchor = surface == null ? source.bounds.center : surface.bounds.center;
                    result.transform.localScale *= BottleScale;
                    result.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                    // Centres the scaled, rotated hull on the old anchor, then lifts it 0.13.
                    // Example: hull centre (0.1, 0, 0) scales to (0.125, 0, 0), the 90° Y turn
                    // makes it (0, 0, -0.125), so the bottle sits at anchor plus (0, 0.13, 0.125).
                    result.transform.localPosition = __instance.transform.InverseTransformPoint(anchor) -
                        result.transform.localRotation * (_hull.bounds.center * BottleScale) + Vector3.up * 0.13f;
                    var collider = SourceItemCollider.Create(result, _hull, source);
                    var liquid = ChestModelPool.Instantiate(Bottle + "_FullBottle", result.transform)
                        .GetComponent<Renderer>();
                    liquid.sharedMaterial = _liquid;

                    var presentation = __instance.gameObject.AddComponent<SlapJuicePresentation>();
                    presentation.Surface = result.GetComponent<Renderer>();
                    presentation.LiquidSurface = liquid;
                    // Old renderers stay active but are not drawn; hand visuals and objects named
                    // Hand are left visible.
                    foreach (var renderer in old)
                        if (renderer.GetComponentInParent<HandVisual>() == null && renderer.name != "Hand")
                            renderer.forceRenderingOff = true;
                    // The collider swap comes after all visuals are set up.
                    SourceItemCollider.Replace(__instance, source, collider);
                }
                catch (Exception e)
                {
                    // Any failure becomes a warning so AddPhysics still completes, and a partly
                    // built bottle is removed.
                    if (result != null) UnityEngine.Object.Destroy(result);
                    Debug.LogWarning("Original Slap Juice unavailable: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Item), "Awake")]
        static class PickupCenter
        {
            // Use the bottle's renderer as the item's main renderer.
            static void Postfix(Item __instance)
            {
                if (__instance.TryGetComponent(out SlapJuicePresentation s)) __instance.mainRenderer = s.Surface;
            }
        }

        [HarmonyPatch(typeof(ItemImpactSFX), "OnCollisionEnter")]
        static class ImpactSound
        {
            // Plays the juice impact cue in place of the base impact sounds; a held bottle needs a much harder hit.
            static void Prefix(ItemImpactSFX __instance, out SFX_Instance[] __state)
            {
                __state = null;
                if (!__instance.TryGetComponent(out SlapJuicePresentation presentation) || presentation._item == null) return;
                var item = presentation._item;
                // A loose bottle needs a speed above 4; a held one needs above 36 and must not
                // have disallowInHands. Example: speed 10 plays the cue when loose but leaves base
                // sounds when held.
                if (item.rig == null || (item.holderCharacter == null ? __instance.vel <= 4f :
                        __instance.vel <= 36f || __instance.disallowInHands)) return;
                if (!FortniteCuePlayer.Play("SlapJuiceImpact", __instance.transform.position, FortniteAudio.MixVolume)) return;
                // Base impact sounds are emptied for this call only after the juice cue actually
                // played.
                __state = __instance.impact;
                __instance.impact = Array.Empty<SFX_Instance>();
            }

            static void Finalizer(ItemImpactSFX __instance, SFX_Instance[] __state)
            {
                // Runs even if the original method throws, so the impact array is always put back.
                if (__state != null) __instance.impact = __state;
            }
        }

        [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
        static class DrinkCompletionSound
        {
            // While the drink cue is playing, the original use sound is silenced.
            static void Prefix(Item __instance, out (ItemUseFeedback feedback, SFX_Instance sfx) __state)
            {
                __state = default;
                // Only when a drink cue is tracked and the item has ItemUseFeedback is its used
                // sound cleared.
                if (__instance.TryGetComponent(out SlapJuicePresentation presentation) && presentation._drink != null &&
                    __instance.TryGetComponent(out ItemUseFeedback feedback))
                {
                    __state = (feedback, feedback.sfxUsed);
                    feedback.sfxUsed = null;
                }
            }
        }

        [HarmonyPatch(typeof(Item), "SetState")]
        static class EquipSound
        {
            /// <summary>
            /// Captures the state before SetState changes it.
            /// </summary>
            static void Prefix(Item __instance, out ItemState __state) => __state = __instance.itemState;

            // Plays the equip cue when the bottle becomes held.
            static void Postfix(Item __instance, ItemState __state)
            {
                // Fires only on a change into Held, so setting Held again while already held plays
                // nothing.
                if (__instance.itemState == ItemState.Held && __state != ItemState.Held &&
                    __instance.GetComponent<SlapJuicePresentation>() != null)
                    FortniteCuePlayer.Play("SlapJuiceEquip", __instance.transform.position, FortniteAudio.MixVolume);
            }
        }
    }
}
