/*
 * Temporarily disables game input actions while build or pickaxe mode is active, then puts each
 * action back to the enabled state it had before. Tick stores the mode flags and calls Refresh.
 * Refresh works out which actions to take, leases and disables them, and hands back leases that
 * are no longer wanted. The names of leased actions go into MaskedNames. Suppress reads that set
 * to clear per-frame flags on CharacterInput, and the Harmony prefixes read it to skip hotbar,
 * item use, switching, dropping and climbing spike logic. The _updating flag stops Refresh from
 * running again while it is running, because its own Enable and Disable calls raise action-change
 * events.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

public static class InputIsolation
{
    /// <summary>
    /// Grace period in seconds, measured on Time.realtimeSinceStartupAsDouble, before an action
    /// that is no longer wanted is re-enabled.
    /// </summary>
    private const double ReleaseDelay = 0.2;

    /// <summary>
    /// Action names are matched case-insensitively. BlocksItems also checks masked names against
    /// this set.
    /// </summary>
    private static readonly HashSet<string> ToolActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "UsePrimary", "UseSecondary", "Interact", "Drop", "Scroll", "ScrollBackward", "ScrollForward",
        "SelectSlotForward", "SelectSlotBackward", "UnselectSlot", "SelectBackpack", "Emote", "Ping",
        "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8", "Hotbar9"
    };

    /// <summary>
    /// Controls bound to these actions are collected so that a key shared with movement never keeps
    /// a tool lease alive. Leases on these names are given back as soon as they are no longer
    /// wanted, with no delay.
    /// </summary>
    private static readonly HashSet<string> MovementActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Move", "MoveForward", "MoveBackward", "MoveLeft", "MoveRight", "Look", "Jump", "Sprint", "SprintToggle"
    };

    /// <summary>
    /// One entry per action this class has disabled. The entry keeps the action's enabled state
    /// from the moment it was first leased.
    /// </summary>
    private static readonly Dictionary<InputAction, Lease> Leases = new Dictionary<InputAction, Lease>();
    private static readonly HashSet<InputAction> Desired = new HashSet<InputAction>();
    private static readonly HashSet<InputControl> PreservedMovementControls = new HashSet<InputControl>();
    /// <summary>
    /// Actions to remove are collected first, because the dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<InputAction> Removals = new List<InputAction>();
    /// <summary>
    /// Built from the Leases keys, so an action waiting out its release delay stays masked.
    /// </summary>
    private static readonly HashSet<string> MaskedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static bool _build;
    private static bool _pickaxe;
    private static bool _editing;
    private static bool _hooks;
    private static bool _updating;
    /// <summary>
    /// The input whose itemSwitchBlocked was forced to true, and the value it had before, which is
    /// restored when the lock ends.
    /// </summary>
    private static CharacterInput _switchInput;
    private static bool _previousSwitchBlocked;

    /// <summary>
    /// Stays true while any lease exists, including leases that are only waiting out the release
    /// delay.
    /// </summary>
    public static bool Suppressing => Leases.Count != 0;

    /// <summary>
    /// On any frame where the window is unfocused, there is no local character, or loading is in
    /// progress, everything is released. Editing counts only together with build. Event hooks are
    /// attached the first time a mode is active, and Release detaches them again.
    /// </summary>
    public static void Tick(bool build, bool pickaxe, bool editing)
    {
        if (!Application.isFocused || Character.localCharacter == null || LoadingScreenHandler.loading)
        {
            Release();
            return;
        }
        _build = build;
        _pickaxe = pickaxe;
        _editing = editing && build;
        if (!_hooks && (build || pickaxe))
            AttachHooks();
        Refresh();
    }

    private static void AttachHooks()
    {
        _hooks = true;
        Application.focusChanged += OnFocusChanged;
        SceneManager.activeSceneChanged += OnSceneChanged;
        SceneManager.sceneLoaded += OnSceneLoaded;
        InputSystem.onActionChange += OnActionChanged;
    }

    private static void OnFocusChanged(bool focused)
    {
        if (!focused)
            Release();
    }

    private static void OnSceneChanged(Scene previous, Scene next) => Release();

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Release();

    /// <summary>
    /// Skipped during this class's own updates. If other code re-enables an action or action map
    /// while a mode is active or leases remain, Refresh disables the leased actions again.
    /// </summary>
    private static void OnActionChanged(object subject, InputActionChange change)
    {
        if (_updating)
            return;
        if ((change == InputActionChange.ActionEnabled || change == InputActionChange.ActionMapEnabled)
            && (_build || _pickaxe || Leases.Count != 0))
            Refresh();
    }

    /// <summary>
    /// Runs in this order: rebuild the desired set, lease and disable the desired actions, give
    /// back leases that are no longer desired, then rebuild the masked names, switch lock and
    /// sampled flags.
    /// </summary>
    private static void Refresh()
    {
        if (_updating)
            return;
        _updating = true;
        try
        {
            Desired.Clear();
            // Movement controls are gathered whatever the mode, because the release step needs
            // them even after both modes turn off.
            PreservedMovementControls.Clear();
            InputActionAsset actions = InputSystem.actions;
            if (actions != null)
            {
                foreach (InputActionMap map in actions.actionMaps)
                {
                    foreach (InputAction action in map.actions)
                    {
                        if (MovementActions.Contains(action.name))
                        {
                            foreach (InputControl control in action.controls)
                                PreservedMovementControls.Add(control);
                        }
                        if (_build || _pickaxe)
                        {
                            // PushToTalk, Crouch and CrouchToggle are taken only when one of their
                            // bound controls is also used by the builder bindings in the current
                            // context.
                            bool reservable = action.name.Equals("PushToTalk", StringComparison.OrdinalIgnoreCase)
                                || action.name.Equals("Crouch", StringComparison.OrdinalIgnoreCase)
                                || action.name.Equals("CrouchToggle", StringComparison.OrdinalIgnoreCase);
                            if ((ToolActions.Contains(action.name) && !AllowsContainerSearch(action))
                                || (reservable && ReserveBuilderControl(action)))
                                Desired.Add(action);
                        }
                    }
                }
            }

            // Adds the static CharacterInput action references as well as the asset's actions. Add
            // ignores nulls.
            if (_build || _pickaxe)
            {
                Add(CharacterInput.action_usePrimary);
                Add(CharacterInput.action_useSecondary);
                if (!AllowsContainerSearch(CharacterInput.action_interact))
                    Add(CharacterInput.action_interact);
                Add(CharacterInput.action_drop);
                Add(CharacterInput.action_scroll);
                Add(CharacterInput.action_scrollBackward);
                Add(CharacterInput.action_scrollForward);
                Add(CharacterInput.action_selectSlotForward);
                Add(CharacterInput.action_selectSlotBackward);
                Add(CharacterInput.action_unselectSlot);
                Add(CharacterInput.action_selectBackpack);
                Add(CharacterInput.action_emote);
                Add(CharacterInput.action_ping);
                if (CharacterInput.hotbarActions != null)
                {
                    foreach (InputAction hotbar in CharacterInput.hotbarActions)
                        Add(hotbar);
                }
                if (ReserveBuilderControl(CharacterInput.push_to_talk))
                    Add(CharacterInput.push_to_talk);
                if (ReserveBuilderControl(CharacterInput.action_crouch))
                    Add(CharacterInput.action_crouch);
                if (ReserveBuilderControl(CharacterInput.action_crouchToggle))
                    Add(CharacterInput.action_crouchToggle);
            }

            // A new lease records whether the action was enabled before the first Disable. An
            // existing lease keeps its first value. Resetting ReleaseAfter cancels a release that
            // was pending for an action wanted again.
            foreach (InputAction action in Desired)
            {
                if (!Leases.TryGetValue(action, out Lease lease))
                {
                    lease = new Lease(action.enabled);
                    Leases.Add(action, lease);
                }
                lease.ReleaseAfter = -1d;
                if (action.enabled)
                    action.Disable();
            }

            Removals.Clear();
            double now = Time.realtimeSinceStartupAsDouble;
            // Example: an action leaves Desired at now=10.0, so ReleaseAfter becomes 10.2. At 10.1
            // it stays leased. At 10.25 it is restored only if none of its non-movement controls
            // is held; otherwise it waits until the control is let go.
            foreach (KeyValuePair<InputAction, Lease> entry in Leases)
            {
                if (Desired.Contains(entry.Key))
                    continue;
                if (entry.Value.ReleaseAfter < 0d)
                    entry.Value.ReleaseAfter = now + ReleaseDelay;
                if (MovementActions.Contains(entry.Key.name)
                    || (!(now < entry.Value.ReleaseAfter) && !HasHeldToolControl(entry.Key)))
                {
                    Restore(entry.Key, entry.Value);
                    Removals.Add(entry.Key);
                }
            }
            foreach (InputAction action in Removals)
                Leases.Remove(action);

            // Names are rebuilt after the removals so that Suppress and the patches see exactly
            // the current leases.
            RebuildNames();
            // Item switching is locked whenever the backpack or first hotbar action is masked.
            SetSwitchLock(MaskedNames.Contains("SelectBackpack") || MaskedNames.Contains("Hotbar1"));
            if (Character.localCharacter != null && Character.localCharacter.input != null)
                Suppress(Character.localCharacter.input);
        }
        finally
        {
            // Clears the guard even if a step throws, so later refreshes still run.
            _updating = false;
        }
    }

    private static void Add(InputAction action)
    {
        if (action != null)
            Desired.Add(action);
    }

    /// <summary>
    /// Returns true only for Interact, in pickaxe mode without build, while the hovered target is a
    /// searchable container, and only if Interact's controls are not builder-bound. Interact is
    /// then left enabled.
    /// </summary>
    private static bool AllowsContainerSearch(InputAction action)
    {
        if (_pickaxe && !_build && action != null && action.name.Equals("Interact", StringComparison.OrdinalIgnoreCase)
            && SearchableContainer(Interaction.instance?.currentHovered))
            return !ReserveBuilderControl(action);
        return false;
    }

    private static bool SearchableContainer(IInteractible target)
    {
        return target is Luggage luggage && !luggage.IsOpen && ChestReplacement.KindFor(luggage) != null;
    }

    /// <summary>
    /// The context is chosen by priority: editing gives 4, build gives 2, pickaxe gives 8, and
    /// otherwise 1. For example, build with editing gives 4. Returns true if any control bound to
    /// the action is used by BuildBindings in that context.
    /// </summary>
    private static bool ReserveBuilderControl(InputAction action)
    {
        if (action == null)
            return false;
        int context = _editing ? 4 : _build ? 2 : _pickaxe ? 8 : 1;
        foreach (InputControl control in action.controls)
        {
            if (BuildBindings.UsesControl(control, context))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A control counts as held when its magnitude is above 0.1. Controls shared with movement
    /// actions are ignored, so moving does not block the release.
    /// </summary>
    private static bool HasHeldToolControl(InputAction action)
    {
        foreach (InputControl control in action.controls)
        {
            if (!PreservedMovementControls.Contains(control) && control.EvaluateMagnitude() > 0.1f)
                return true;
        }
        return false;
    }

    private static void RebuildNames()
    {
        MaskedNames.Clear();
        foreach (InputAction action in Leases.Keys)
            MaskedNames.Add(action.name);
    }

    /// <summary>
    /// The original value is captured only when locking starts. If the local character's input
    /// object changes, the old input gets its value back, then the new input is captured and
    /// locked. Example: input A was false and is locked; the input becomes B; A is set back to
    /// false, and B's own value is saved before B is set to true.
    /// </summary>
    private static void SetSwitchLock(bool value)
    {
        CharacterInput input = Character.localCharacter != null ? Character.localCharacter.input : null;
        if (_switchInput != null && (!value || _switchInput != input))
        {
            _switchInput.itemSwitchBlocked = _previousSwitchBlocked;
            _switchInput = null;
        }
        if (value && input != null)
        {
            if (_switchInput == null)
            {
                _switchInput = input;
                _previousSwitchBlocked = input.itemSwitchBlocked;
            }
            input.itemSwitchBlocked = true;
        }
    }

    /// <summary>
    /// Saves and restores _updating rather than clearing it, so a Release triggered from inside
    /// Refresh does not lift Refresh's guard. Clearing the mode flags makes later action-change
    /// events do nothing until Tick sets a mode again.
    /// </summary>
    public static void Release()
    {
        bool wasUpdating = _updating;
        _updating = true;
        try
        {
            _editing = _pickaxe = _build = false;
            foreach (KeyValuePair<InputAction, Lease> entry in Leases)
                Restore(entry.Key, entry.Value);
            Leases.Clear();
            Desired.Clear();
            MaskedNames.Clear();
            PreservedMovementControls.Clear();
            SetSwitchLock(false);
            if (_hooks)
            {
                Application.focusChanged -= OnFocusChanged;
                SceneManager.activeSceneChanged -= OnSceneChanged;
                SceneManager.sceneLoaded -= OnSceneLoaded;
                InputSystem.onActionChange -= OnActionChanged;
                _hooks = false;
            }
        }
        finally
        {
            _updating = wasUpdating;
        }
    }

    /// <summary>
    /// Changes the action only when its current state differs from the state recorded at lease
    /// time.
    /// </summary>
    private static void Restore(InputAction action, Lease lease)
    {
        if (lease.WasEnabled && !action.enabled)
        {
            action.Enable();
            return;
        }
        if (!lease.WasEnabled && action.enabled)
            action.Disable();
    }

    /// <summary>
    /// Acts only on the local character's input. It clears the pressed, was-pressed and released
    /// flags for each masked action. It runs after every Sample and at the end of Refresh.
    /// </summary>
    public static void Suppress(CharacterInput input)
    {
        if (input == null || Character.localCharacter == null || input != Character.localCharacter.input)
            return;
        if (MaskedNames.Contains("UsePrimary"))
            input.usePrimaryIsPressed = input.usePrimaryWasPressed = input.usePrimaryWasReleased = false;
        if (MaskedNames.Contains("UseSecondary"))
            input.useSecondaryIsPressed = input.useSecondaryWasPressed = input.useSecondaryWasReleased = false;
        if (MaskedNames.Contains("Interact"))
            input.interactIsPressed = input.interactWasPressed = input.interactWasReleased = false;
        if (MaskedNames.Contains("Drop"))
            input.dropIsPressed = input.dropWasPressed = input.dropWasReleased = false;
        if (MaskedNames.Contains("Scroll"))
            input.scrollInput = 0f;
        if (MaskedNames.Contains("ScrollBackward"))
            input.scrollBackwardIsPressed = input.scrollBackwardWasPressed = false;
        if (MaskedNames.Contains("ScrollForward"))
            input.scrollForwardIsPressed = input.scrollForwardWasPressed = false;
        if (MaskedNames.Contains("SelectSlotForward"))
            input.selectSlotForwardWasPressed = false;
        if (MaskedNames.Contains("SelectSlotBackward"))
            input.selectSlotBackwardWasPressed = false;
        if (MaskedNames.Contains("UnselectSlot"))
            input.unselectSlotWasPressed = false;
        if (MaskedNames.Contains("SelectBackpack"))
            input.selectBackpackWasPressed = false;
        if (MaskedNames.Contains("Emote"))
            input.emoteIsPressed = false;
        if (MaskedNames.Contains("Ping"))
            input.pingWasPressed = false;
        if (MaskedNames.Contains("PushToTalk"))
            input.pushToTalkPressed = false;
        if (MaskedNames.Contains("Crouch"))
            input.crouchIsPressed = input.crouchWasPressed = false;
        if (MaskedNames.Contains("CrouchToggle"))
            input.crouchToggleWasPressed = false;
    }

    /// <summary>
    /// The masking of Hotbar1 decides the block for every hotbar key.
    /// </summary>
    internal static bool BlocksHotbar(CharacterInput input)
    {
        return input != null && Character.localCharacter != null && input == Character.localCharacter.input
            && MaskedNames.Contains("Hotbar1");
    }

    /// <summary>
    /// The local character is matched by GameObject. Any masked tool action blocks all the item
    /// routines patched below.
    /// </summary>
    internal static bool BlocksItems(CharacterItems items)
    {
        if (items == null || Character.localCharacter == null || items.gameObject != Character.localCharacter.gameObject)
            return false;
        foreach (string name in MaskedNames)
        {
            if (ToolActions.Contains(name))
                return true;
        }
        return false;
    }

    private sealed class Lease
    {
        internal readonly bool WasEnabled;
        /// <summary>
        /// A negative value means no release is scheduled yet.
        /// </summary>
        internal double ReleaseAfter = -1d;

        internal Lease(bool enabled)
        {
            WasEnabled = enabled;
        }
    }

    /// <summary>
    /// In pickaxe mode without build, any interaction target that is not a searchable container is
    /// replaced with null before DoInteraction runs.
    /// </summary>
    [HarmonyPatch(typeof(Interaction), "DoInteraction")]
    private static class PickaxeContainerSearch
    {
        private static void Prefix(ref IInteractible interactable)
        {
            if (_pickaxe && !_build && !SearchableContainer(interactable))
                interactable = null;
        }
    }

    /// <summary>
    /// The prefix refreshes leases before the game samples input. The postfix then clears whatever
    /// masked flags Sample set.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    private static class SamplePatch
    {
        private static void Prefix()
        {
            if (Suppressing || _build || _pickaxe)
                Refresh();
        }

        private static void Postfix(CharacterInput __instance)
        {
            Suppress(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "HotbarKeyWasPressed")]
    private static class HotbarPressedPatch
    {
        /// <summary>
        /// Returning false skips the original method, so the call reports the key as not pressed.
        /// </summary>
        private static bool Prefix(CharacterInput __instance, ref bool __result)
        {
            if (!BlocksHotbar(__instance))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "HotbarKeyIsPressed")]
    private static class HotbarHeldPatch
    {
        private static bool Prefix(CharacterInput __instance, ref bool __result)
        {
            if (!BlocksHotbar(__instance))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DoUsing")]
    private static class ItemUsePatch
    {
        /// <summary>
        /// Returning false from these prefixes skips the original item routine for this frame.
        /// </summary>
        private static bool Prefix(CharacterItems __instance) => !BlocksItems(__instance);
    }

    [HarmonyPatch(typeof(CharacterItems), "DoSwitching")]
    private static class ItemSwitchPatch
    {
        private static bool Prefix(CharacterItems __instance) => !BlocksItems(__instance);
    }

    [HarmonyPatch(typeof(CharacterItems), "DoDropping")]
    private static class ItemDropPatch
    {
        /// <summary>
        /// Also clears the pending drop flag and any throw charge, so a charge does not resume once
        /// the block lifts.
        /// </summary>
        private static bool Prefix(CharacterItems __instance, ref bool ___pressedDrop)
        {
            if (!BlocksItems(__instance))
                return true;
            ___pressedDrop = false;
            __instance.throwChargeLevel = 0f;
            __instance.isChargingThrow = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "UpdateClimbingSpikeUse")]
    private static class ClimbingSpikePatch
    {
        private static bool Prefix(CharacterItems __instance) => !BlocksItems(__instance);
    }
}
