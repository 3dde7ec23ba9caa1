// Stand-in for the game's Constructable (owned by stubs/Game/Patched): the construction members that ScoutEffigy and the plug-in's lab call; see README.
using UnityEngine;

public partial class Constructable
{
    public float maxConstructDistance = 4f, maxConstructVerticalAngle = 90f, angleToNormal;

    /// <summary>Begins construction where the holder aims, if that spot is valid (see Aim).</summary>
    public void StartConstruction()
    {
        constructing = Aim(out RaycastHit hit, out bool valid) && valid;
        if (constructing) currentConstructHit = hit;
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
