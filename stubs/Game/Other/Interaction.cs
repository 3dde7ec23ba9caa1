// Stand-in for the game's interaction contract (IInteractible): the members the game's Interaction calls; see README.
using UnityEngine;

public partial interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}
