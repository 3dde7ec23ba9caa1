/*
 * Registers a dedicated action map of single-binding button actions inside the global
 * InputSystem.actions asset, so the host's rebinding save in the "rebinds" PlayerPrefs key can
 * store and reload their overrides. The map is built as JSON from the catalog definitions with ids
 * from BuildBindingCatalog.StableId. EnsureRegistered is the lazy entry point and is also called
 * by a Harmony prefix on the native rebinding loader. Release tears the map down until Initialize
 * clears the released flag. Queries go through GetAction, which yields null until registration is
 * complete. Cached key labels are invalidated by Input System callbacks, and
 * BuildBindingsValidation exercises the whole cycle and then restores prior state.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace PeakFortnite.Runtime
{
    public static class BuildBindings
    {
        /// <summary>
        /// Action names used as lookup keys into the actions dictionary; during registration
        /// ToggleBuilder is compared against each catalog ActionName so that its binding path comes
        /// from legacyToggle instead of the catalog default.
        /// </summary>
        public const string ToggleBuilder = "Fortnite_ToggleBuild";
        public const string Pickaxe = "Fortnite_Pickaxe";
        public const string PickaxeAlt = "Fortnite_PickaxeAlternate";
        public const string Camera = "Fortnite_Camera";
        public const string Wall = "Fortnite_Wall";
        public const string WallAlt = "Fortnite_WallAlternate";
        public const string Floor = "Fortnite_Floor";
        public const string FloorAlt = "Fortnite_FloorAlternate";
        public const string Ramp = "Fortnite_Ramp";
        public const string RampAlt = "Fortnite_RampAlternate";
        public const string Roof = "Fortnite_Roof";
        public const string RoofAlt = "Fortnite_RoofAlternate";
        public const string Place = "Fortnite_Place";
        public const string Swing = "Fortnite_Swing";
        public const string Edit = "Fortnite_Edit";
        public const string ConfirmEdit = "Fortnite_ConfirmEdit";
        public const string EditSelect = "Fortnite_EditSelect";
        public const string ResetEdit = "Fortnite_ResetEdit";
        public const string CancelEdit = "Fortnite_CancelEdit";
        public const string Rotate = "Fortnite_Rotate";
        public const string Material = "Fortnite_Material";
        public const string Repair = "Fortnite_Repair";
        public const string Remove = "Fortnite_Remove";
        public const string SimpleTraversal = "Fortnite_SimpleTraversal";
        public const string SimpleWall = "Fortnite_SimpleWall";
        public const string SimpleMaterial = "Fortnite_SimpleMaterial";
        /// <summary>
        /// PlayerPrefs keys holding 0 or 1 for the two simple-mode switches; a missing key reads as
        /// off.
        /// </summary>
        internal const string SimpleBuildSetting = "vellavan.peak.fortnitebuilding.simpleBuild";
        internal const string SimpleEditSetting = "vellavan.peak.fortnitebuilding.simpleEdit";

        /// <summary>
        /// Null means the setting has not been read from PlayerPrefs yet; Initialize resets both to
        /// null so the next read reloads them.
        /// </summary>
        private static bool? simpleBuildEnabled;
        private static bool? simpleEditEnabled;
        /// <summary>
        /// Asset the map was registered into; EnsureRegistered compares it with
        /// InputSystem.actions, so a replaced global asset causes a fresh registration.
        /// </summary>
        private static InputActionAsset asset;
        private static InputActionMap map;
        /// <summary>
        /// Set while EnsureRegistered runs; a nested call made during that time returns false
        /// instead of rebuilding.
        /// </summary>
        private static bool registering;
        /// <summary>
        /// Set by Release and cleared only by Initialize; while set, EnsureRegistered refuses to
        /// run and Available is false.
        /// </summary>
        private static bool released;
        private static bool labelHooksInstalled;
        /// <summary>
        /// Incremented on every invalidation; Label compares it before and after building a display
        /// string, so a string computed while an invalidation happened is not cached.
        /// </summary>
        private static uint labelRevision;

        public static bool SimpleBuildEnabled
        {
            get
            {
                if (!simpleBuildEnabled.HasValue)
                    simpleBuildEnabled = PlayerPrefs.GetInt(SimpleBuildSetting, 0) != 0;
                return simpleBuildEnabled.Value;
            }
            set
            {
                // Comparing through the property forces the lazy load first, so setting an
                // unchanged value skips the PlayerPrefs write and Save.
                if (SimpleBuildEnabled == value)
                    return;
                simpleBuildEnabled = value;
                PlayerPrefs.SetInt(SimpleBuildSetting, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool SimpleEditEnabled
        {
            get
            {
                if (!simpleEditEnabled.HasValue)
                    simpleEditEnabled = PlayerPrefs.GetInt(SimpleEditSetting, 0) != 0;
                return simpleEditEnabled.Value;
            }
            set
            {
                // Same lazy-load and write-only-on-change rule as SimpleBuildEnabled, using
                // SimpleEditSetting.
                if (SimpleEditEnabled == value)
                    return;
                simpleEditEnabled = value;
                PlayerPrefs.SetInt(SimpleEditSetting, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static IReadOnlyList<BuildBindingDefinition> Definitions => BuildBindingCatalog.Definitions;

        /// <summary>
        /// True only when every definition has a registered action; a registration that failed part
        /// way clears actions in its catch block, which keeps this false.
        /// </summary>
        public static bool Available =>
            !released && asset != null && map != null && actions.Count == Definitions.Count;

        /// <summary>
        /// Ownership is decided by a catalog lookup, not by the name's prefix.
        /// </summary>
        public static bool IsOwnAction(string name)
        {
            return BuildBindingCatalog.Find(name) != null;
        }

        /// <summary>
        /// Only resets flags so that lazy registration may run again and the simple settings
        /// reload; it registers nothing itself.
        /// </summary>
        public static void Initialize()
        {
            released = false;
            simpleBuildEnabled = null;
            simpleEditEnabled = null;
        }

        /// <summary>
        /// Turns a Key enum name into an Input System control path: Key.Digit5 gives "Digit5", then
        /// "5", then "&lt;Keyboard&gt;/5"; Key.B gives "&lt;Keyboard&gt;/b". It only affects a map
        /// built from scratch, because a map already in the asset keeps its binding.
        /// </summary>
        public static void SetLegacyToggle(Key key)
        {
            string keyName = key.ToString();
            if (keyName.StartsWith("Digit", System.StringComparison.Ordinal))
                keyName = keyName.Substring(5);
            legacyToggle = "<Keyboard>/" + keyName.ToLowerInvariant();
        }

        public static bool EnsureRegistered()
        {
            var source = InputSystem.actions;
            if (released || source == null)
                return false;
            // Fast path: already registered against the current global asset.
            if (asset == source && Available)
                return true;
            if (registering)
                return false;

            registering = true;
            var reenable = new List<InputAction>();
            try
            {
                // Teardown before switching asset: an own rebind capture is cancelled and the slot
                // clones and label cache are dropped first, so nothing keeps referring to the old
                // map.
                CancelOwnedCapture();
                // The old map is only disabled when an asset is recorded, since the map lives in
                // that asset.
                if (asset != null)
                    map?.Disable();
                DisposeSlots();
                actions.Clear();
                InvalidateLabels();
                asset = source;
                map = null;

                // A map of this name already present is reused rather than added twice; it is
                // checked against the expected schema below.
                var buildMap = source.FindActionMap("FortniteBuilding", false);
                if (buildMap == null)
                {
                    // Each definition becomes a Button action with one non-composite binding in
                    // the "Keyboard&Mouse" group. The ids are derived from the action name, so
                    // override entries saved under a binding id still match after a later
                    // registration.
                    var actionArray = new JArray();
                    var bindingArray = new JArray();
                    foreach (var definition in Definitions)
                    {
                        actionArray.Add(new JObject
                        {
                            ["name"] = definition.ActionName,
                            ["type"] = "Button",
                            ["id"] = BuildBindingCatalog.StableId("action", definition.ActionName).ToString(),
                            ["expectedControlType"] = "Button"
                        });
                        bindingArray.Add(new JObject
                        {
                            ["name"] = "",
                            ["id"] = BuildBindingCatalog.StableId("binding", definition.ActionName).ToString(),
                            ["path"] = definition.ActionName == ToggleBuilder ? legacyToggle : definition.DefaultPath,
                            ["groups"] = "Keyboard&Mouse",
                            ["action"] = definition.ActionName,
                            ["isComposite"] = false,
                            ["isPartOfComposite"] = false
                        });
                    }

                    var document = new JObject
                    {
                        ["maps"] = new JArray(new JObject
                        {
                            ["name"] = "FortniteBuilding",
                            ["id"] = BuildBindingCatalog.StableId("map", "FortniteBuilding").ToString(),
                            ["actions"] = actionArray,
                            ["bindings"] = bindingArray
                        })
                    };
                    // FromJson returns an array of maps, and this document holds exactly one.
                    buildMap = InputActionMap.FromJson(document.ToString())[0];

                    // The actions enabled now are recorded before the asset is disabled for
                    // AddActionMap; the finally block re-enables exactly these, even if a later
                    // step throws.
                    foreach (var existing in source)
                    {
                        if (existing.enabled)
                            reenable.Add(existing);
                    }
                    source.Disable();
                    source.AddActionMap(buildMap);
                }

                foreach (var definition in Definitions)
                {
                    // FindAction with true throws when the action is absent, and that throw lands
                    // in the catch like the schema mismatch below. A reused map must have one
                    // binding per action and matching ids, or the registration fails.
                    var action = buildMap.FindAction(definition.ActionName, true);
                    if (action.bindings.Count != 1 ||
                        action.id != BuildBindingCatalog.StableId("action", definition.ActionName) ||
                        action.bindings[0].id != BuildBindingCatalog.StableId("binding", definition.ActionName))
                        throw new System.InvalidOperationException("Unexpected native building action schema");
                    actions.Add(definition.ActionName, action);
                }

                map = buildMap;
                // Saved overrides are applied before the map is enabled.
                LoadOwnOverrides();
                buildMap.Enable();
                // Hooks are installed once and survive repeated registrations until Release.
                AttachLabelHooks();
                return true;
            }
            catch (System.Exception exception)
            {
                // The asset field stays set to source, but with Available now false the next
                // EnsureRegistered call passes the fast path and retries.
                map = null;
                actions.Clear();
                Debug.LogWarning("Building keybind registration failed: " + exception.Message);
                return false;
            }
            finally
            {
                foreach (var action in reenable)
                    action.Enable();
                registering = false;
            }
        }

        /// <summary>
        /// Filters the host's saved "rebinds" JSON down to entries whose id matches one of this
        /// map's binding ids, compared case-insensitively, and applies only those to this map.
        /// Entries for native bindings are skipped, so native actions are not touched here. Passing
        /// false keeps existing overrides, and a parse or apply failure is logged without failing
        /// registration.
        /// </summary>
        private static void LoadOwnOverrides()
        {
            string saved = PlayerPrefs.GetString("rebinds", "");
            if (string.IsNullOrEmpty(saved))
                return;

            try
            {
                var root = JObject.Parse(saved);
                var own = new JArray();
                var ownIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var definition in Definitions)
                    ownIds.Add(BuildBindingCatalog.StableId("binding", definition.ActionName).ToString());

                if (root["bindings"] is JArray bindings)
                {
                    foreach (var binding in bindings)
                    {
                        if (ownIds.Contains((string)binding["id"]))
                            own.Add(binding.DeepClone());
                    }
                }

                if (own.Count > 0)
                    map.LoadBindingOverridesFromJson(new JObject { ["bindings"] = own }.ToString(), false);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("Saved building keybinds unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns null while unavailable or for an unknown name; Pressed and Held then report
        /// false.
        /// </summary>
        public static InputAction GetAction(string name)
        {
            if (!Available || !actions.TryGetValue(name, out var action))
                return null;
            return action;
        }

        public static bool Pressed(string name)
        {
            return GetAction(name)?.WasPressedThisFrame() ?? false;
        }

        public static bool Held(string name)
        {
            return GetAction(name)?.IsPressed() ?? false;
        }

        /// <summary>
        /// Returns "—" when the action is unavailable and "Unbound" for an empty effective path,
        /// and short-circuits the two main mouse buttons. Otherwise the display string is cached
        /// per action together with the effective path and both interaction strings, so a change to
        /// any of them misses the cache.
        /// </summary>
        public static string Label(string name)
        {
            var action = GetAction(name);
            if (action == null)
                return "—";

            var binding = action.bindings[0];
            string path = binding.effectivePath;
            if (string.IsNullOrEmpty(path))
                return "Unbound";
            if (path == "<Mouse>/leftButton")
                return "LMB";
            if (path == "<Mouse>/rightButton")
                return "RMB";

            string bindingInteractions = binding.effectiveInteractions;
            string actionInteractions = action.interactions;
            if (labelCache.TryGetValue(action, out var cached) &&
                cached.Item1 == path && cached.Item2 == bindingInteractions && cached.Item3 == actionInteractions)
                return cached.Item4;

            // If an invalidation fires while GetBindingDisplayString runs, the revision differs
            // and the possibly stale label is returned without being cached.
            uint revision = labelRevision;
            string label = action.GetBindingDisplayString(0, default(InputBinding.DisplayStringOptions));
            if (revision == labelRevision)
                labelCache[action] = (path, bindingInteractions, actionInteractions, label);
            return label;
        }

        private static void AttachLabelHooks()
        {
            // Guard against double subscription; Release unsubscribes and clears the flag.
            if (labelHooksInstalled)
                return;
            InputSystem.onDeviceChange += OnLabelDeviceChange;
            InputSystem.onLayoutChange += OnLabelLayoutChange;
            InputSystem.onActionChange += OnLabelActionChange;
            labelHooksInstalled = true;
        }

        private static void InvalidateLabels()
        {
            labelRevision++;
            labelCache.Clear();
        }

        private static void OnLabelDeviceChange(InputDevice device, InputDeviceChange change)
        {
            InvalidateLabels();
        }

        private static void OnLabelLayoutChange(string layout, InputControlLayoutChange change)
        {
            InvalidateLabels();
        }

        /// <summary>
        /// Invalidates only on BoundControlsChanged raised for the registered asset, for the map,
        /// or for an action belonging to the map; other subjects and change kinds are ignored.
        /// </summary>
        private static void OnLabelActionChange(object subject, InputActionChange change)
        {
            if (change != InputActionChange.BoundControlsChanged)
                return;
            if (subject != (object)asset && subject != (object)map)
            {
                var action = subject as InputAction;
                if (action == null || action.actionMap != map)
                    return;
            }
            InvalidateLabels();
        }

        /// <summary>
        /// Identical labels collapse: "Q" and "Q" give "Q", while "Q" and "E" give "Q / E".
        /// </summary>
        public static string PairLabel(string main, string alternate)
        {
            string mainLabel = Label(main);
            string alternateLabel = Label(alternate);
            return mainLabel == alternateLabel ? mainLabel : mainLabel + " / " + alternateLabel;
        }

        public static bool UsesControl(InputControl control, int contextMask)
        {
            if (control == null || !Available)
                return false;

            // With simple build on, bit 2 of the context mask is swapped for bit 16: a mask of 3
            // becomes (3 & ~2) | 16 = 17.
            if (SimpleBuildEnabled)
            {
                if ((contextMask & 2) != 0)
                    contextMask = (contextMask & ~2) | 16;
            }

            // True if any action whose definition shares a context bit with the mask currently
            // resolves to this exact control.
            foreach (var definition in Definitions)
            {
                if ((definition.ContextMask & contextMask) == 0)
                    continue;
                var action = GetAction(definition.ActionName);
                if (action == null)
                    continue;
                foreach (var actionControl in action.controls)
                {
                    if (actionControl == control)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two native actions always report a conflict, and two own actions defer to the catalog's
        /// Overlaps. In a mixed pair the native side does not conflict when it is in LeasedNative
        /// or starts with "Hotbar". For example, "UsePrimary" with an own action gives false, while
        /// "Jump" gives true.
        /// </summary>
        public static bool Conflicts(string left, string right)
        {
            bool leftOwn = IsOwnAction(left);
            bool rightOwn = IsOwnAction(right);
            if (!leftOwn && !rightOwn)
                return true;

            if (leftOwn && rightOwn)
                return BuildBindingCatalog.Overlaps(left, right);

            string native = leftOwn ? right : left;
            if (LeasedNative.Contains(native) || native.StartsWith("Hotbar", System.StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Reads slot presses from a renamed, enabled clone of the native hotbar action rather than
        /// from the source. The clone is rebuilt when the source instance changes, when its binding
        /// count changes, or when any override path, processors or interactions differ from the
        /// stored snapshot. Slots outside 0 to 3, or missing from hotbarActions, return false.
        /// </summary>
        public static bool NativeSlotPressed(int slot)
        {
            if (slot < 0 || slot >= Slots.Length)
                return false;

            var actions = CharacterInput.hotbarActions;
            var source = actions != null && slot < actions.Length
                ? actions[slot]
                : null;
            if (source == null)
                return false;

            var sourceBindings = source.bindings;
            var priorBindings = SlotBindings[slot];
            bool currentSource = ReferenceEquals(SlotSources[slot], source);
            if (!currentSource || priorBindings == null ||
                priorBindings.Length != sourceBindings.Count ||
                !SameSlotOverrides(priorBindings, source))
            {
                Slots[slot]?.Disable();
                Slots[slot]?.Dispose();
                Slots[slot] = source.Clone();
                Slots[slot].Rename("Fortnite_ReturnSlot" + slot);
                Slots[slot].Enable();
                SlotSources[slot] = source;
                // InputBinding is a struct, so the snapshot holds copies whose override fields
                // stay as they were at clone time.
                var snapshot = new InputBinding[sourceBindings.Count];
                for (int index = 0; index < sourceBindings.Count; index++)
                    snapshot[index] = sourceBindings[index];
                SlotBindings[slot] = snapshot;
            }

            return Slots[slot].WasPressedThisFrame();
        }

        /// <summary>
        /// Indexes current by prior's length; the caller has already checked that both lengths are
        /// equal.
        /// </summary>
        private static bool SameSlotOverrides(InputBinding[] prior, InputAction source)
        {
            var current = source.bindings;
            for (int index = 0; index < prior.Length; index++)
            {
                var binding = current[index];
                if (prior[index].overridePath != binding.overridePath ||
                    prior[index].overrideProcessors != binding.overrideProcessors ||
                    prior[index].overrideInteractions != binding.overrideInteractions)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Clearing the source and snapshot along with the clone forces NativeSlotPressed to
        /// rebuild the clone on its next call.
        /// </summary>
        private static void DisposeSlots()
        {
            for (int index = 0; index < Slots.Length; index++)
            {
                Slots[index]?.Disable();
                Slots[index]?.Dispose();
                Slots[index] = null;
                SlotSources[index] = null;
                SlotBindings[index] = null;
            }
        }

        /// <summary>
        /// Reads the static private field "inputAction" of PauseMenuRebindKeyPage by reflection.
        /// Only when that field holds one of this map's actions does it cancel the unfinished
        /// rebinding operations on every page instance, inactive pages included. It runs before the
        /// map is disabled or replaced.
        /// </summary>
        internal static void CancelOwnedCapture()
        {
            var captured = AccessTools.Field(typeof(PauseMenuRebindKeyPage), "inputAction")?.GetValue(null) as InputAction;
            if (captured == null || !IsOwnAction(captured.name))
                return;

            var operationField = AccessTools.Field(typeof(PauseMenuRebindKeyPage), "rebindOperation");
            foreach (var page in UnityEngine.Object.FindObjectsByType<PauseMenuRebindKeyPage>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var operation = (operationField != null ? operationField.GetValue(page) : null)
                    as InputActionRebindingExtensions.RebindingOperation;
                if (operation != null && operation.started && !operation.completed && !operation.canceled)
                    operation.Cancel();
            }
        }

        /// <summary>
        /// The map is disabled but left in the asset, so a later EnsureRegistered after Initialize
        /// finds it by name and reuses it after the schema check.
        /// </summary>
        public static void Release()
        {
            if (labelHooksInstalled)
            {
                InputSystem.onDeviceChange -= OnLabelDeviceChange;
                InputSystem.onLayoutChange -= OnLabelLayoutChange;
                InputSystem.onActionChange -= OnLabelActionChange;
                labelHooksInstalled = false;
            }
            InvalidateLabels();
            released = true;
            CancelOwnedCapture();
            DisposeSlots();
            if (asset != null)
                map?.Disable();
            actions.Clear();
            map = null;
            asset = null;
        }

        /// <summary>
        /// Toggle path used when the map is built from scratch; SetLegacyToggle replaces it.
        /// </summary>
        private static string legacyToggle = "<Keyboard>/b";
        private static readonly Dictionary<string, InputAction> actions =
            new Dictionary<string, InputAction>(System.StringComparer.Ordinal);
        /// <summary>
        /// Cache entries hold the effective path, binding interactions, action interactions and the
        /// resulting label.
        /// </summary>
        private static readonly Dictionary<InputAction, (string, string, string, string)> labelCache =
            new Dictionary<InputAction, (string, string, string, string)>();
        /// <summary>
        /// These three arrays are indexed by hotbar slot and kept in step: the clone, the source it
        /// was cloned from, and that source's bindings at clone time.
        /// </summary>
        private static readonly InputAction[] Slots = new InputAction[4];
        private static readonly InputAction[] SlotSources = new InputAction[4];
        private static readonly InputBinding[][] SlotBindings = new InputBinding[4][];
        /// <summary>
        /// Native actions allowed to share a control with own actions without Conflicts reporting
        /// it; names are matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> LeasedNative = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "UsePrimary", "UseSecondary", "Interact", "Drop", "Scroll", "ScrollBackward", "ScrollForward",
            "SelectSlotForward", "SelectSlotBackward", "UnselectSlot", "SelectBackpack", "Emote", "Ping",
            "Crouch", "CrouchToggle", "PushToTalk"
        };
    }

    /// <summary>
    /// Runs before Rebinding.LoadRebindingsFromFile so the map is present in the global asset when
    /// that method runs; calls for any other asset are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Rebinding), "LoadRebindingsFromFile")]
    internal static class NativeBuildBindingLoadPatch
    {
        private static void Prefix(InputActionAsset actions)
        {
            if (actions == null || actions == InputSystem.actions)
                BuildBindings.EnsureRegistered();
        }
    }

    internal static class BuildBindingsValidation
    {
        /// <summary>
        /// Returns a summary string when every check passes, or throws InvalidOperationException
        /// carrying the text of the first failed check; the local Check function counts checks as
        /// it goes.
        /// </summary>
        internal static string Run()
        {
            int checks = 0;
            void Check(bool pass, string text)
            {
                checks++;
                if (!pass)
                    throw new System.InvalidOperationException("Native building bindings: " + text);
            }

            Check(BuildBindings.EnsureRegistered() && BuildBindings.Available, "backend is registered");
            var nativeAsset = InputSystem.actions;
            var buildMap = nativeAsset.FindActionMap("FortniteBuilding", true);
            // Snapshots the saved rebinds string and whether its key existed, the map's overrides,
            // every action's enabled state, and the overrides of the native actions; the finally
            // block restores them.
            bool hadSaved = PlayerPrefs.HasKey("rebinds");
            string savedRebinds = PlayerPrefs.GetString("rebinds", "");
            string ownOverrides = buildMap.SaveBindingOverridesAsJson();
            var enabledStates = new Dictionary<InputAction, bool>();
            var nativeOverrides = new Dictionary<InputAction, string>();
            foreach (var action in nativeAsset)
            {
                enabledStates[action] = action.enabled;
                if (!BuildBindings.IsOwnAction(action.name))
                    nativeOverrides[action] = action.SaveBindingOverridesAsJson();
            }

            try
            {
                Check(buildMap.actions.Count == BuildBindings.Definitions.Count, "exactly one input action per building binding is registered");
                foreach (var definition in BuildBindings.Definitions)
                {
                    var action = BuildBindings.GetAction(definition.ActionName);
                    Check(action != null && nativeAsset.FindAction(definition.ActionName, false) == action, "native lookup resolves " + definition.DisplayName);
                    Check(action.id == BuildBindingCatalog.StableId("action", definition.ActionName), "stable action id " + definition.DisplayName);
                    Check(action.bindings.Count == 1 && action.bindings[0].id == BuildBindingCatalog.StableId("binding", definition.ActionName), "stable single binding " + definition.DisplayName);
                    Check(action.bindings[0].groups.Contains("Keyboard&Mouse"), "native keyboard scheme " + definition.DisplayName);
                }

                var toggle = BuildBindings.GetAction("Fortnite_ToggleBuild");
                // With the backend already available, EnsureRegistered returns early and must not
                // re-enable the disabled toggle.
                toggle.Disable();
                Check(BuildBindings.EnsureRegistered() && !toggle.enabled, "registration leaves native capture action disabled");
                toggle.Enable();
                // Binding to b, reading the label, then binding to t checks that the second read
                // misses the cache through the BoundControlsChanged invalidation.
                toggle.ApplyBindingOverride(0, "<Keyboard>/b");
                string firstLabel = BuildBindings.Label("Fortnite_ToggleBuild");
                toggle.ApplyBindingOverride(0, "<Keyboard>/t");
                string secondLabel = BuildBindings.Label("Fortnite_ToggleBuild");
                Check(secondLabel != firstLabel && secondLabel == toggle.GetBindingDisplayString(0, default(InputBinding.DisplayStringOptions)), "HUD/key label follows a live override after a cached read");

                var material = BuildBindings.GetAction("Fortnite_Material");
                var simpleMaterial = BuildBindings.GetAction("Fortnite_SimpleMaterial");
                Check(material.bindings[0].path == "<Keyboard>/m" && simpleMaterial.bindings[0].path == "<Keyboard>/v", "normal and Simple Build material controls retain their own defaults");
                material.ApplyBindingOverride("<Keyboard>/o", null, null);
                simpleMaterial.ApplyBindingOverride("<Keyboard>/n", null, null);
                // Passing null writes the host's save, which must then contain the toggle's
                // binding id and its "t" override.
                Rebinding.SaveRebindingsToFile(null);
                string written = PlayerPrefs.GetString("rebinds", "");
                Check(written.Contains(toggle.bindings[0].id.ToString()) && written.Contains("<Keyboard>/t"), "PEAK native save contains own override");

                // Simulates a restart: overrides are removed, the backend is released and
                // re-initialized, and registration must reload the saved overrides through
                // LoadOwnOverrides.
                buildMap.RemoveAllBindingOverrides();
                BuildBindings.Release();
                BuildBindings.Initialize();
                Check(BuildBindings.EnsureRegistered(), "lazy registration restores released backend");
                Check(BuildBindings.GetAction("Fortnite_ToggleBuild").bindings[0].effectivePath == "<Keyboard>/t", "own saved override reloads through native storage");
                Check(BuildBindings.GetAction("Fortnite_Material").bindings[0].effectivePath == "<Keyboard>/o" &&
                      BuildBindings.GetAction("Fortnite_SimpleMaterial").bindings[0].effectivePath == "<Keyboard>/n", "both material overrides reload from native storage independently");
                Check(!BuildBindings.Conflicts("Fortnite_SimpleMaterial", "Fortnite_Roof") &&
                      !BuildBindings.Conflicts("Fortnite_SimpleMaterial", "Fortnite_Material") &&
                      BuildBindings.Conflicts("Fortnite_SimpleMaterial", "Fortnite_SimpleWall"), "V is safe across modes and conflicts are still checked inside Simple Build");
                Check(nativeAsset.FindActionMap("FortniteBuilding", false) == buildMap && buildMap.actions.Count == BuildBindings.Definitions.Count, "repeated initialization adds no duplicate map/actions");

                BuildBindings.GetAction("Fortnite_ToggleBuild").RemoveAllBindingOverrides();
                Check(BuildBindings.GetAction("Fortnite_ToggleBuild").bindings[0].overridePath == null, "native Reset removes only selected own override");

                // Native overrides and enabled states are compared against the snapshot taken
                // before any changes.
                foreach (var pair in nativeOverrides)
                {
                    Check(pair.Key.SaveBindingOverridesAsJson() == pair.Value, "native binding preserved: " + pair.Key.name);
                    Check(pair.Key.enabled == enabledStates[pair.Key], "native enabled state preserved: " + pair.Key.name);
                }

                Check(!BuildBindings.Conflicts("Fortnite_Place", "Fortnite_Swing") && !BuildBindings.Conflicts("Fortnite_Rotate", "Fortnite_ResetEdit"), "exclusive mode defaults don't warn");
                Check(BuildBindings.Conflicts("Fortnite_Wall", "Fortnite_Floor"), "same-mode own collisions warn");
                Check(BuildBindings.GetAction("Fortnite_SimpleTraversal").bindings[0].path == "<Mouse>/leftButton" &&
                      BuildBindings.GetAction("Fortnite_SimpleWall").bindings[0].path == "<Mouse>/rightButton", "Simple Build actions default to primary and secondary mouse");
                Check(!BuildBindings.Conflicts("Fortnite_Place", "Fortnite_SimpleTraversal") &&
                      !BuildBindings.Conflicts("Fortnite_CancelEdit", "Fortnite_SimpleWall") &&
                      BuildBindings.Conflicts("Fortnite_SimpleTraversal", "Fortnite_SimpleWall"), "separate placement and editing contexts only warn for simultaneous Simple Build actions");
                Check(!BuildBindings.Conflicts("UsePrimary", "Fortnite_Place") && BuildBindings.Conflicts("Jump", "Fortnite_Place"), "leased controls distinguished from preserved movement");

                return "PASS native building keybind backend: " + checks + " checks; stable normal and Simple Build actions, native save/reload/reset, capture-disable, native binds/states preserved. Temporary overrides restored.";
            }
            finally
            {
                // The map is disabled before the snapshot overrides are loaded with removeExisting
                // true. The rebinds key is put back, or deleted if it did not exist before.
                var restoreMap = InputSystem.actions.FindActionMap("FortniteBuilding", false);
                if (restoreMap != null)
                {
                    restoreMap.Disable();
                    restoreMap.LoadBindingOverridesFromJson(ownOverrides, true);
                }
                foreach (var pair in enabledStates)
                {
                    if (pair.Value)
                        pair.Key.Enable();
                    else
                        pair.Key.Disable();
                }
                if (hadSaved)
                    PlayerPrefs.SetString("rebinds", savedRebinds);
                else
                    PlayerPrefs.DeleteKey("rebinds");
                PlayerPrefs.Save();
            }
        }
    }
}
