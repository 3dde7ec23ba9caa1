/*
 * Caches one loaded chest model per key under a hidden, inactive root that survives scene loads,
 * and returns clones parented wherever the caller asks. On a cache miss, Prepare loads the model
 * through the model loader and tints glow variants. Instantiate and TryInstantiateTool clone the
 * cached template, and Release drops the cache and destroys the root together with every template
 * under it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Keeps one inactive template per chest model (and per glow variant) and hands out clones of it.
    /// </summary>
    internal static class ChestModelPool
    {
        /// <summary>
        /// Keys are the model name, or the model plus "/" plus the entry's Kind for a glow variant,
        /// compared ordinally.
        /// </summary>
        static readonly Dictionary<string, GameObject> Templates =
            new(StringComparer.Ordinal);
        static GameObject _root;

        /// <summary>Clones the chest model, throwing when the model cannot be loaded.</summary>
        internal static GameObject Instantiate(string model, Transform parent, ChestSourceDefinition entry = null)
        {
            GameObject template = Prepare(model, entry);
            if (template == null) throw new InvalidOperationException(
                "Original source chest model could not instantiate: " + model);
            return Clone(template, parent);
        }

        internal static bool TryInstantiateTool(string model, Transform parent, out GameObject instance)
        {
            // No entry is passed, so tool clones always use the plain model.
            GameObject template = Prepare(model);
            instance = template != null ? Clone(template, parent) : null;
            return instance != null;
        }

        internal static GameObject Prepare(string model, ChestSourceDefinition entry = null)
        {
            bool glow = model == entry?.GlowModel;
            string key = glow ? model + "/" + entry.Kind : model;
            // A cached template destroyed elsewhere compares equal to null and is loaded again.
            if (!Templates.TryGetValue(key, out GameObject template) || template == null)
            {
                if (_root == null)
                {
                    _root = new GameObject("Shared original Fortnite prop assets");
                    // The inactive root keeps templates from showing or running in the scene.
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                if (!FortniteModelLoader.TryInstantiate(model, _root.transform, out template)) return null;
                try
                {
                    if (glow) ChestSourceMaterials.ApplyGlow(template, entry.GlowTint);
                    Templates[key] = template;
                }
                catch
                {
                    // If tinting throws, the half-prepared template is destroyed rather than
                    // cached, and the exception still propagates.
                    UnityEngine.Object.Destroy(template);
                    throw;
                }
            }
            return template;
        }

        static GameObject Clone(GameObject template, Transform parent)
        {
            // With worldPositionStays false, the clone keeps the template's local transform under
            // the new parent; resetting the name drops Unity's "(Clone)" suffix.
            var clone = UnityEngine.Object.Instantiate(template, parent, false);
            clone.name = template.name;
            return clone;
        }

        internal static void Release()
        {
            Templates.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }
    }

}
