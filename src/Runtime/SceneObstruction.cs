using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>Filters the local avatar, its physics ragdoll and anything it holds before line-of-sight checks.</summary>
internal static class SceneObstruction
{
    internal static bool IsSolid(Collider collider, Character local)
    {
        if (collider == null || !collider.enabled || collider.isTrigger) return false;
        // Ragdoll colliders can sit outside the character hierarchy, so they are matched through
        // the ragdoll lookup before the parent check.
        if (CharacterRagdoll.TryGetCharacterFromCollider(collider, out var owner) && owner == local) return false;
        if (local != null && collider.transform.IsChildOf(local.transform)) return false;
        var item = collider.GetComponentInParent<Item>();
        // Drops items held by the local character; an item held by anyone else, or by nobody,
        // still blocks.
        return item == null || item.holderCharacter != local;
    }
}
