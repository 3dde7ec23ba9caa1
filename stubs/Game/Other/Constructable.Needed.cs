// Stand-in for the game's Constructable (owned by stubs/Game/Patched): the construction members that ScoutEffigy and the plug-in's lab call; see README.
using UnityEngine;

public partial class Constructable
{
    public float maxConstructDistance = 4f, maxConstructVerticalAngle = 90f, angleToNormal;

    /// <summary>Begins construction on the surface the holder looks at, within reach and not too steep.</summary>
    public void StartConstruction()
    {
        constructing = false;
        Character holder = item != null ? item.holderCharacter : null;
        if (holder == null || !Physics.Raycast(holder.Head, holder.data.lookDirection, out RaycastHit hit, maxConstructDistance, ~0, QueryTriggerInteraction.Ignore)) return;
        if (Vector3.Angle(Vector3.up, hit.normal) > maxConstructVerticalAngle) return;
        currentConstructHit = hit;
        constructing = true;
    }

    /// <summary>Ends a started construction and returns what it built (null when nothing was started or built).</summary>
    public GameObject FinishConstruction()
    {
        if (!constructing) return null;
        constructing = false;
        return Construct(currentConstructHit);
    }

    protected virtual GameObject Construct(RaycastHit hit) => constructedPrefab == null ? null
        : Instantiate(constructedPrefab, hit.point, Quaternion.FromToRotation(Vector3.up, hit.normal));
}
