/*
 * Rewrites two ItemCooking methods with a Harmony transpiler. Every read of Renderer.material or
 * Renderer.materials, and every call to Material.GetColor or Material.SetColor, becomes a call to
 * a static helper that also receives the cooking component. Items that use a shared tint read
 * sharedMaterial. Copies they obtain through materials are registered on an
 * ItemCookingMaterialLifetime component, which destroys them with the object. A "_Tint" request on
 * a material without that property is redirected to "_BaseColor" when the material matches a known
 * presentation surface, or is dropped for certain slots.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Pool;

namespace PeakFortnite.Runtime;

/// <summary>
/// Added to a cooking item on demand. It owns material copies created for that item and destroys
/// them when the item is destroyed.
/// </summary>
internal sealed class ItemCookingMaterialLifetime : MonoBehaviour
{
    private readonly HashSet<Material> _owned = new HashSet<Material>();

    /// <summary>
    /// Entries that Unity has already destroyed compare equal to null and are skipped.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Material material in _owned)
        {
            if (material != null)
                Destroy(material);
        }
    }

    [HarmonyPatch]
    private static class CookingMaterials
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemCooking), "UpdateCookedBehavior");
            yield return AccessTools.Method(typeof(ItemCooking), "CookVisually");
        }

        /// <summary>
        /// The helpers take the original call's receiver and arguments, plus the ItemCooking
        /// instance as a final parameter. Pushing ldarg.0 right before the replacement call keeps
        /// the stack balanced. Example: renderer on the stack, then callvirt get_material, becomes
        /// ldarg.0 followed by a call to ReadTintMaterial(renderer, cooking). Labels and exception
        /// blocks move to the pushed instruction, so branches that targeted the original call still
        /// push the argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo readMaterial = AccessTools.PropertyGetter(typeof(Renderer), "material");
            MethodInfo readMaterials = AccessTools.PropertyGetter(typeof(Renderer), "materials");
            MethodInfo readColor = AccessTools.Method(typeof(Material), "GetColor", new[] { typeof(string) });
            MethodInfo writeColor = AccessTools.Method(typeof(Material), "SetColor", new[] { typeof(string), typeof(Color) });
            foreach (CodeInstruction instruction in instructions)
            {
                string replacement = null;
                if (instruction.Calls(readMaterial))
                    replacement = nameof(ReadTintMaterial);
                else if (instruction.Calls(readMaterials))
                    replacement = nameof(GetWritableMaterials);
                else if (instruction.Calls(readColor))
                    replacement = nameof(ReadColor);
                else if (instruction.Calls(writeColor))
                    replacement = nameof(WriteColor);

                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }

                CodeInstruction loadCooking = new CodeInstruction(OpCodes.Ldarg_0);
                instruction.MoveLabelsTo(loadCooking);
                instruction.MoveBlocksTo(loadCooking);
                yield return loadCooking;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CookingMaterials), replacement));
            }
        }

        /// <summary>
        /// Using the shared material avoids creating a per-renderer copy for shared-tint items.
        /// </summary>
        private static Material ReadTintMaterial(Renderer renderer, ItemCooking cooking)
        {
            return UsesSharedTint(cooking) ? renderer.sharedMaterial : renderer.material;
        }

        /// <summary>
        /// For shared-tint items, any slot whose instance differs from the shared material at the
        /// same index is a new copy. That copy is recorded for destruction, and the lifetime
        /// component is added the first time one is found.
        /// </summary>
        private static Material[] GetWritableMaterials(Renderer renderer, ItemCooking cooking)
        {
            if (!UsesSharedTint(cooking))
                return renderer.materials;
            Material[] shared = renderer.sharedMaterials;
            Material[] instances = renderer.materials;
            for (int i = 0; i < instances.Length; i++)
            {
                if (instances[i] == null || instances[i] == shared[i])
                    continue;
                if (!cooking.TryGetComponent<ItemCookingMaterialLifetime>(out ItemCookingMaterialLifetime lifetime))
                    lifetime = cooking.gameObject.AddComponent<ItemCookingMaterialLifetime>();
                lifetime._owned.Add(instances[i]);
            }
            return instances;
        }

        /// <summary>
        /// A null resolved property marks a slot excluded from tinting, so white is returned
        /// instead of reading it.
        /// </summary>
        private static Color ReadColor(Material material, string property, ItemCooking cooking)
        {
            string resolved = CookingColorProperty(material, property, cooking);
            return resolved != null ? material.GetColor(resolved) : Color.white;
        }

        private static void WriteColor(Material material, string property, Color color, ItemCooking cooking)
        {
            string resolved = CookingColorProperty(material, property, cooking);
            if (resolved != null)
                material.SetColor(resolved, color);
        }

        /// <summary>
        /// Only "_Tint" on a material that lacks it is remapped. The checks run in order: dynamite
        /// or torch body, healing pair, bandage pair, grappler, slap juice. Grappler slot 1, and
        /// the slap juice body and liquid, return null so they are left untinted. Anything else
        /// keeps the requested name.
        /// </summary>
        private static string CookingColorProperty(Material material, string property, ItemCooking cooking)
        {
            if (property != "_Tint" || material == null || material.HasProperty("_Tint"))
                return property;

            Renderer body = null;
            if (cooking.TryGetComponent<DynamitePresentation>(out DynamitePresentation dynamite))
                body = dynamite.Surface;
            else if (cooking.TryGetComponent<TorchPresentation>(out TorchPresentation torch))
                body = torch.Surface;
            if (MatchesSourceBody(material, body))
                return "_BaseColor";

            if (cooking.TryGetComponent<FortniteHealingPresentation>(out FortniteHealingPresentation healing))
            {
                (Renderer first, Renderer second) = healing.CookingSurfaces;
                if (MatchesSourceBody(material, first) || MatchesSourceBody(material, second))
                    return "_BaseColor";
            }

            if (cooking.TryGetComponent<BandagePresentation>(out BandagePresentation bandage))
            {
                (Renderer first, Renderer second) = bandage.CookingSurfaces;
                if (MatchesSourceBody(material, first) || MatchesSourceBody(material, second))
                    return "_BaseColor";
            }

            if (cooking.TryGetComponent<GrapplerPresentation>(out GrapplerPresentation grappler))
            {
                if (MatchesSourceBody(material, grappler.Surface) || MatchesSourceBody(material, grappler.ProjectileSurface))
                    return "_BaseColor";
                if (material == SourceSlot(grappler.Surface, 1))
                    return null;
            }

            if (cooking.TryGetComponent<SlapJuicePresentation>(out SlapJuicePresentation slapJuice))
            {
                if (MatchesSourceBody(material, SourceSlot(slapJuice.Surface, 1)))
                    return "_BaseColor";
                if (material == slapJuice.Surface.sharedMaterial || material == slapJuice.LiquidSurface.sharedMaterial)
                    return null;
            }

            return property;
        }

        /// <summary>
        /// Fills a pooled list instead of allocating the sharedMaterials array. An index past the
        /// end yields null.
        /// </summary>
        private static Material SourceSlot(Renderer renderer, int index)
        {
            if (renderer == null)
                return null;
            using (CollectionPool<List<Material>, Material>.Get(out List<Material> materials))
            {
                renderer.GetSharedMaterials(materials);
                return index < materials.Count ? materials[index] : null;
            }
        }

        private static bool MatchesSourceBody(Material material, Renderer renderer)
        {
            return MatchesSourceBody(material, renderer != null ? renderer.sharedMaterial : null);
        }

        /// <summary>
        /// A material matches when its shader and "_BaseMap" texture equal the source's, and it has
        /// "_BaseColor". This also lets per-renderer copies of the source match it.
        /// </summary>
        private static bool MatchesSourceBody(Material material, Material source)
        {
            return source != null && material.shader == source.shader && material.HasProperty("_BaseColor")
                && material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap") == source.GetTexture("_BaseMap");
        }

        /// <summary>
        /// Children are searched even when inactive.
        /// </summary>
        private static bool UsesSharedTint(ItemCooking cooking)
        {
            return cooking.TryGetComponent<Action_Passport>(out Action_Passport _)
                || cooking.GetComponentInChildren<ImportedModelLifetime>(true) != null;
        }
    }
}
