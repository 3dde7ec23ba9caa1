/*
 * Keeps a static map from model root transforms to the edit surfaces bound to them. Bind and
 * Unbind maintain that map, and RegisterCreated passes each renderer created directly under a
 * bound root, plus its optional source renderer, to every surface bound there. Binding the same
 * surface twice adds it twice.
 */
using System.Collections.Generic;

using UnityEngine;

using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>Maps each model root to the edit surfaces that hide renderers created under it.</summary>
internal static class EditSourceVisibility
{
    static readonly Dictionary<Transform, List<EditSurface>> Owners = new Dictionary<Transform, List<EditSurface>>();

    internal static void Bind(Transform root, EditSurface surface)
    {
        if (!Owners.TryGetValue(root, out var list))
        {
            list = new List<EditSurface>(1);
            Owners.Add(root, list);
        }
        list.Add(surface);
    }

    internal static void Unbind(Transform root, EditSurface surface)
    {
        if (!Owners.TryGetValue(root, out var list)) return;
        list.Remove(surface);
        // Removing the emptied key makes HasOwners false once the last surface unbinds.
        if (list.Count == 0) Owners.Remove(root);
    }

    internal static bool HasOwners(Transform root) => Owners.ContainsKey(root);

    internal static void RegisterCreated(Transform parent, Renderer renderer, Renderer source = null)
    {
        if (renderer == null || parent == null || !Owners.TryGetValue(parent, out var surfaces)) return;
        foreach (var surface in surfaces) surface.HideCreatedSourceRenderer(renderer, source);
    }
}
