using UnityEngine;

namespace PeakFortnite.Runtime;

// One convex mesh, no explicit Rigidbody, a layer copied from the original source collider.
internal static class SourceItemCollider
{
    internal static MeshCollider Create(GameObject surface, Mesh mesh, Collider original)
    {
        // The child takes the original's layer so physics layer masks and raycasts treat the new
        // collider like the old one.
        var child = new GameObject("Source item collision") { layer = original.gameObject.layer };
        child.transform.SetParent(surface.transform, false);
        var collider = child.AddComponent<MeshCollider>();
        // Set convex before assigning the mesh, since Unity only supports non-convex mesh
        // colliders on static or kinematic bodies.
        collider.convex = true;
        collider.sharedMesh = mesh;
        collider.sharedMaterial = original.sharedMaterial;
        collider.contactOffset = original.contactOffset;
        collider.isTrigger = original.isTrigger;
        collider.enabled = original.enabled;
        return collider;
    }

    /// <summary>
    /// Convenience overload for a single original; it builds a one-element array and defers to the
    /// array version.
    /// </summary>
    internal static void Replace(Item item, MeshCollider original, MeshCollider replacement)
    {
        Replace(item, new[] { original }, replacement);
    }

    internal static void Replace(Item item, Collider[] originals, MeshCollider replacement)
    {
        // Rebuild only this instance's array; never mutate the existing array in place.
        item.colliders = new Collider[] { replacement };
        // Each original is disabled before Destroy because Destroy only takes effect at the end of
        // the frame, so it would otherwise keep colliding until then.
        foreach (var collider in originals)
        {
            collider.enabled = false;
            Object.Destroy(collider);
        }
    }
}
