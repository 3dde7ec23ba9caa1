using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// One harvest raycast result; approximate marks a hit not taken from an exact contact.
    /// </summary>
    public struct HarvestHit
    {
        public Collider collider;
        public Renderer renderer;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public BuildMaterial material;
        public bool approximate;

        // FragmentColliders and their registries live in whichever scene the
        // chest spawned under; after a same-scene reload the stored reference is
        // the destroyed chest. A dead reference equals null (and TargetId turns
        // -1), so these resolve the hit against the live world instead: chest
        // ownership comes from the collider's own hierarchy, and fragment
        // identities are recomputed with the registry's same pure function.
        internal ChestPresentation Container =>
            collider != null && collider.GetComponentInParent<ChestPresentation>() is { } owner &&
            owner.IsHitBox(collider)
                ? owner
                : null;

        public int TargetId => HarvestTargets.TargetIdentity(this);
    }
}
