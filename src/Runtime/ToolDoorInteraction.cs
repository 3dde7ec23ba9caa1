using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakFortnite.Runtime {
    // Keep a shadow copy of the character's interact action to detect the
    // Down edge without consuming the vanilla action. Binding changes are
    // detected cheaply and rebuild the shadow copy.
    internal static class ToolDoorInteraction {
        static InputAction _source;
        static InputAction _shadow;
        static InputBinding[] _bindings;
        static bool _waitingForRelease;
        static float _lastRequest;
        /// <summary>
        /// Runs once per frame. Any failed gate disposes the shadow action, so after regaining
        /// focus or leaving edit mode the shadow is rebuilt and must see the key released first.
        /// </summary>
        internal static void Tick(BuilderController controller) {
        if (
            controller == null ||
            !controller.OwnsInput ||
            controller.Editing ||
            !Application.isFocused ||
            !BuilderController.PlayerReady()
        ) {
            Release();
            return;
        }
        var source = CharacterInput.action_interact;
        if (source == null) {
            return;
        }
        // A new action instance or changed inputs forces a rebuild. The clone does not follow
        // rebinds made to the source.
        if (!ReferenceEquals(_source, source) || !BindingsMatch(source, _bindings)) {
            Release();
            _source = source;
            _bindings = source.bindings.ToArray();
            _shadow = source.Clone();
            _shadow.Rename("FortniteDoorInteraction");
            _shadow.Enable();
            // A key already held when the shadow is created must not count as a fresh press, so
            // presses are ignored until it is seen released.
            _waitingForRelease = true;
        }
        if (_waitingForRelease) {
            if (!_shadow.IsPressed()) {
                _waitingForRelease = false;
            }
            return;
        }
        // Requests closer than 0.2 s apart on unscaled time are dropped. The timer only advances
        // when Toggle reports success.
        if (
            !_shadow.WasPressedThisFrame() ||
            Time.unscaledTime - _lastRequest < 0.2f
        ) {
            return;
        }
        if (TryFocusedDoor(out var door)) {
            var character = Character.localCharacter;
            if (door.Toggle(character.Head, character)) {
                _lastRequest = Time.unscaledTime;
            }
        }
    }
    /// <summary>
    /// False when there is no previous snapshot or the binding count differs. Otherwise bindings
    /// are compared pairwise in order, so reordered bindings count as a change.
    /// </summary>
    internal static bool BindingsMatch(
        InputAction source,
        InputBinding[] previous
    ) {
        var active = source.bindings;
        if (previous == null || active.Count != previous.Length) {
            return false;
        }
        // Compare inputs only. name/id/action are different on the clone.
        for (int i = 0; i < previous.Length; i++) {
            var a = active[i];
            var b = previous[i];
            if (
                a.effectivePath != b.effectivePath ||
                a.effectiveInteractions != b.effectiveInteractions ||
                a.effectiveProcessors != b.effectiveProcessors ||
                a.groups != b.groups
            ) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Shared by the interact key and the hover highlight, so both always agree on which door is
    /// focused.
    /// </summary>
    internal static bool TryFocusedDoor(out BuildDoor door) {
        door = null;
        var camera = MainCamera.instance;
        var character = Character.localCharacter;
        if (camera == null || character == null) {
            return false;
        }
        var transform = camera.transform;
        var reference = character.Head;
        // The ray starts at the camera, so extend the search by the
        // camera-to-head distance. Reach is the native interaction distance,
        // clamped to 1..3.5 metres.
        float reach = Mathf.Clamp(
            Interaction.instance != null ? Interaction.instance.distance : 2f,
            1f,
            3.5f
        );
        // Example: with reach 2 and the camera 0.3 m from the head, the ray search extends to 2.3
        // m.
        if (!BuildDoor.TryFind(
            new Ray(transform.position, transform.forward),
            reach + Vector3.Distance(transform.position, reference),
            out var candidate,
            character
        )) {
            return false;
        }
        // Require a visible interaction point within reach of the head.
        if (!candidate.TryVisibleInteractionPoint(
            reference,
            reach,
            out _,
            character
        )) {
            return false;
        }
        door = candidate;
        return true;
    }
    /// <summary>
    /// Safe to call repeatedly. It also clears the release latch, and the next rebuild sets the
    /// latch again.
    /// </summary>
    internal static void Release() {
        if (_shadow != null) {
            _shadow.Disable();
            _shadow.Dispose();
        }
        _source = null;
        _shadow = null;
        _bindings = null;
        _waitingForRelease = false;
    }
    }

    // While the builder owns input, the focused door becomes the highlighted
    // interactible, so HUD prompts stay vanilla.
    [HarmonyPatch(
        typeof(Interaction),
        "DoInteractableRaycasts"
    )]
    static class ToolDoorHoverPatch {
        /// <summary>
        /// Overrides the vanilla result only while the builder owns input. It yields null when no
        /// door qualifies, so other interactibles are suppressed.
        /// </summary>
        static void Postfix(ref IInteractible interactableResult) {
            var controller = Plugin.Instance?.Controller;
            if (
                controller == null ||
                !controller.OwnsInput
            ) {
                return;
            }
            // While editing, no interactible is highlighted.
            interactableResult = !controller.Editing &&
                ToolDoorInteraction.TryFocusedDoor(out var door)
                    ? door.NativeInteractible
                    : null;
        }
    }
}
