/*
 * Lets the local character open or close a building door through the game's interaction interface.
 * The door is offered only when the interactor is fully conscious, no edit is in progress, and a
 * door interaction point is visible within 3.5 of the head. The prompt text follows the door's
 * open state.
 */
using UnityEngine;

namespace PeakFortnite.Runtime;

public sealed class BuildDoorInteractible : MonoBehaviour, IInteractible
{
    internal BuildDoor Door;

    public bool IsInteractible(Character interactor)
        => Door != null && interactor != null && interactor.data != null && interactor.data.fullyConscious
           && (Plugin.Instance?.Controller?.Editing != true)
           && Door.TryVisibleInteractionPoint(interactor.Head, 3.5f, out _, interactor);

    public void Interact(Character interactor)
    {
        // Only the local character may act, and the checks are run again here so a stale hover
        // cannot toggle the door.
        if (interactor != Character.localCharacter || !IsInteractible(interactor))
            return;
        Door.Toggle(interactor.Head, interactor);
    }

    public void HoverEnter()
    {
    }

    public void HoverExit()
    {
    }

    public Vector3 Center()
        => Door == null ? transform.position : Door.HandleWorldPosition;

    public Transform GetTransform()
        => transform;

    public string GetInteractionText()
        => Door != null && Door.IsOpen ? "Close" : "Open";

    public string GetName()
        => "Door";
}
