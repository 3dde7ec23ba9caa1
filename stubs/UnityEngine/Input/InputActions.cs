// Stand-in for the engine's input actions (UnityEngine.InputSystem): actions resolve binding paths against the devices, with overrides and their JSON; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    /// <summary>
    /// Only enable, disable and bound-controls changes are reported in this stub. Unity's enum also
    /// has action started, performed and canceled, and a change raised before bound controls
    /// change.
    /// </summary>
    public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, BoundControlsChanged }

    public interface IInputActionCollection : IEnumerable<InputAction>
    {
        void Enable();
        void Disable();
    }
    public interface IInputActionCollection2 : IInputActionCollection { }

    public struct InputBinding
    {
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string overridePath { get; set; }
        public string overrideInteractions { get; set; }
        public string overrideProcessors { get; set; }
        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;

        [Flags]
        public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }

        /// <summary>The bound control's name for people, e.g. "T" or "Left Ctrl"; "[Keyboard]" added with DontOmitDevice.</summary>
        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null)
        {
            // DontUseShortDisplayNames and DontIncludeInteractions have no effect in this stub. A
            // composite binding is named from its own path: a path of "2DVector" resolves to no
            // control and gives "2 DVector". Unity instead joins the display strings of the
            // composite's parts.
            string text = (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? path : effectivePath;
            if (string.IsNullOrEmpty(text) || !ControlPath.TryParse(text, out var devicePart, out var controlPart)) return "";
            control ??= ControlPath.Resolve(text).FirstOrDefault();
            string shown = control != null ? control.displayName : Names.Human(controlPart ?? devicePart.Trim('<', '>', '/'));
            if ((options & DisplayStringOptions.DontOmitDevice) != 0) shown += " [" + devicePart.Trim('<', '>', '/') + "]";
            return shown;
        }
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
    }

    public sealed class InputAction : ICloneable, IDisposable
    {
        internal InputBinding[] bindingArray = Array.Empty<InputBinding>();
        internal InputActionMap map;
        bool isEnabled, phasePressed;
        int pressedStep = -1, releasedStep = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.interactions = interactions;
            this.processors = processors;
            this.expectedControlType = expectedControlType;
            id = Guid.NewGuid();
            if (binding != null) bindingArray = new[] { new InputBinding { path = binding, id = Guid.NewGuid(), action = name } };
        }

        public string name { get; internal set; }
        public Guid id { get; internal set; }
        public InputActionType type { get; }
        public string interactions { get; internal set; }
        public string processors { get; internal set; }
        public string expectedControlType { get; internal set; }
        public InputActionMap actionMap => map;
        public bool enabled => isEnabled;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingArray);
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(Resolve().Distinct().ToArray());
        /// <summary>The bound control that actuates the action now, or null.</summary>
        public InputControl activeControl => isEnabled ? Actuated() : null;

        public void Enable()
        {
            if (!EnableQuiet()) return;
            InputSystem.RaiseActionChange(this, InputActionChange.ActionEnabled);
        }
        public void Disable()
        {
            if (!DisableQuiet()) return;
            InputSystem.RaiseActionChange(this, InputActionChange.ActionDisabled);
        }
        internal bool EnableQuiet()
        {
            if (isEnabled) return false;
            isEnabled = true;
            // A control already held when the action is enabled is not a press.
            phasePressed = Actuated() != null;
            pressedStep = releasedStep = -1;
            InputSystem.enabledActions.Add(this);
            return true;
        }
        internal bool DisableQuiet()
        {
            if (!isEnabled) return false;
            isEnabled = false;
            phasePressed = false;
            pressedStep = releasedStep = -1;
            InputSystem.enabledActions.Remove(this);
            return true;
        }

        public bool IsPressed() => isEnabled && Actuated() != null;
        public bool WasPressedThisFrame() => isEnabled && pressedStep == InputSystem.updateStep;
        public bool WasReleasedThisFrame() => isEnabled && releasedStep == InputSystem.updateStep;

        /// <summary>float: magnitude of the strongest bound control; Vector2: sum of up/down/left/right composite parts.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Only float and Vector2 can be read here, and any other type throws; Unity reads any
            // value type its controls give. The processors and interactions of the action and its
            // bindings are stored but never applied, unlike Unity.
            if (typeof(TValue) == typeof(float))
            {
                float value = 0f;
                if (isEnabled) foreach (var control in Resolve()) value = Math.Max(value, control.EvaluateMagnitude());
                return (TValue)(object)value;
            }
            if (typeof(TValue) == typeof(Vector2))
            {
                var value = Vector2.zero;
                // Composite parts are summed unchanged, so holding up and right gives (1, 1).
                // Unity's 2D vector composite normalizes by default and gives about (0.71, 0.71).
                // The parts of every composite on the action also add into this one value.
                if (isEnabled)
                    foreach (var binding in bindingArray)
                    {
                        if (!binding.isPartOfComposite) continue;
                        float magnitude = 0f;
                        foreach (var control in ControlPath.Resolve(binding.effectivePath)) magnitude = Math.Max(magnitude, control.EvaluateMagnitude());
                        switch (binding.name?.ToLowerInvariant())
                        {
                            case "up": value.y += magnitude; break;
                            case "down": value.y -= magnitude; break;
                            case "left": value.x -= magnitude; break;
                            case "right": value.x += magnitude; break;
                        }
                    }
                return (TValue)(object)value;
            }
            throw new NotSupportedException("ReadValue<" + typeof(TValue).Name + "> is not supported by the stand-in");
        }

        /// <summary>A standalone copy with the same bindings (and their overrides), disabled.</summary>
        public InputAction Clone() => new InputAction(name, type, null, interactions, processors, expectedControlType) { bindingArray = (InputBinding[])bindingArray.Clone() };
        object ICloneable.Clone() => Clone();

        public void Dispose()
        {
            Disable();
            map?.list.Remove(this);
            map = null;
        }

        public override string ToString() => (map != null ? map.name + "/" : "") + name;

        internal IEnumerable<InputControl> Resolve()
        {
            foreach (var binding in bindingArray)
            {
                if (binding.isComposite || string.IsNullOrEmpty(binding.effectivePath)) continue;
                foreach (var control in ControlPath.Resolve(binding.effectivePath)) yield return control;
            }
        }
        InputControl Actuated()
        {
            foreach (var control in Resolve())
                if (control.EvaluateMagnitude() >= 0.5f) return control;
            return null;
        }
        /// <summary>Records a press or release for the current input update.</summary>
        internal void Evaluate()
        {
            bool pressed = Actuated() != null;
            if (pressed && !phasePressed) pressedStep = InputSystem.updateStep;
            else if (!pressed && phasePressed) releasedStep = InputSystem.updateStep;
            phasePressed = pressed;
        }
        internal void BindingsChanged()
        {
            object subject = map == null ? this : map.asset != null ? map.asset : map;
            InputSystem.RaiseActionChange(subject, InputActionChange.BoundControlsChanged);
        }
    }

    public sealed class InputActionMap : IInputActionCollection2, IDisposable
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; id = Guid.NewGuid(); }

        public string name { get; internal set; }
        public Guid id { get; internal set; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(list.SelectMany(a => a.bindingArray).ToArray());
        public bool enabled => list.Any(a => a.enabled);

        public void Enable()
        {
            bool changed = false;
            foreach (var action in list.ToArray()) changed |= action.EnableQuiet();
            if (changed) InputSystem.RaiseActionChange(this, InputActionChange.ActionMapEnabled);
        }
        public void Disable()
        {
            bool changed = false;
            foreach (var action in list.ToArray()) changed |= action.DisableQuiet();
            if (changed) InputSystem.RaiseActionChange(this, InputActionChange.ActionMapDisabled);
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = list.FirstOrDefault(a => Json.Matches(actionNameOrId, a.name, a.id));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'", nameof(actionNameOrId));
            return found;
        }

        /// <summary>Reads maps from {"maps":[{name,id,actions:[{name,type,id,...}],bindings:[{name,id,path,groups,action,...}]}]}.</summary>
        public static InputActionMap[] FromJson(string json)
        {
            var root = JsonNode.Parse(json);
            var maps = new List<InputActionMap>();
            foreach (var node in Json.Array(root?["maps"]))
            {
                var map = new InputActionMap(Json.Text(node["name"])) { id = Json.Id(node["id"]) };
                foreach (var entry in Json.Array(node["actions"]))
                {
                    Enum.TryParse(Json.Text(entry["type"]) ?? "Value", true, out InputActionType type);
                    var action = new InputAction(Json.Text(entry["name"]), type, null, Json.Text(entry["interactions"]), Json.Text(entry["processors"]), Json.Text(entry["expectedControlType"]))
                    { id = Json.Id(entry["id"]), map = map };
                    map.list.Add(action);
                }
                foreach (var entry in Json.Array(node["bindings"]))
                {
                    var binding = new InputBinding
                    {
                        name = Json.Text(entry["name"]), id = Json.Id(entry["id"]), path = Json.Text(entry["path"]),
                        interactions = Json.Text(entry["interactions"]), processors = Json.Text(entry["processors"]),
                        groups = Json.Text(entry["groups"]), action = Json.Text(entry["action"]),
                        isComposite = Json.Flag(entry["isComposite"]), isPartOfComposite = Json.Flag(entry["isPartOfComposite"])
                    };
                    string target = binding.action ?? "";
                    int slash = target.LastIndexOf('/');
                    if (slash >= 0) target = target.Substring(slash + 1);
                    // A binding whose action is not in the map is dropped in this stub, so it is
                    // missing from the map's bindings. Unity keeps such bindings in the map.
                    var action = map.FindAction(target);
                    if (action != null) action.bindingArray = action.bindingArray.Append(binding).ToArray();
                }
                maps.Add(map);
            }
            return maps.ToArray();
        }

        public IEnumerator<InputAction> GetEnumerator() => ((IEnumerable<InputAction>)list.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { Disable(); }
        public override string ToString() => name;
    }

    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());
        public bool enabled => maps.Any(m => m.enabled);
        public void Enable() { foreach (var map in maps.ToArray()) map.Enable(); }
        public void Disable() { foreach (var map in maps.ToArray()) map.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = maps.FirstOrDefault(m => Json.Matches(nameOrId, m.name, m.id));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "' in asset", nameof(nameOrId));
            return found;
        }

        /// <summary>Finds "Map/Action", an action name in any map, or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (var map in maps) if ((found = map.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset", nameof(actionNameOrId));
            return found;
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            foreach (var map in InputActionMap.FromJson(json)) asset.AddActionMap(map);
            return asset;
        }

        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m.list).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>Adds a map that belongs to no asset; the asset must be disabled.</summary>
        public static void AddActionMap(this InputActionAsset asset, InputActionMap map)
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (map.asset != null) throw new InvalidOperationException("Action map '" + map.name + "' already belongs to an asset");
            if (asset.enabled) throw new InvalidOperationException("Cannot add action map '" + map.name + "' while the asset is enabled");
            if (asset.FindActionMap(map.name) != null) throw new InvalidOperationException("The asset already has a map named '" + map.name + "'");
            asset.maps.Add(map);
            map.asset = asset;
        }

        public static void Rename(this InputAction action, string newName)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            action.name = newName;
        }
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>Overrides the path of every binding of the action that matches group and path (null matches all).</summary>
        public static void ApplyBindingOverride(this InputAction action, string newPath, string group = null, string path = null)
        {
            for (int index = 0; index < action.bindingArray.Length; index++)
            {
                ref var binding = ref action.bindingArray[index];
                if (group != null && !(binding.groups ?? "").Split(';').Contains(group, StringComparer.OrdinalIgnoreCase)) continue;
                if (path != null && !string.Equals(binding.path, path, StringComparison.OrdinalIgnoreCase)) continue;
                binding.overridePath = newPath;
            }
            action.BindingsChanged();
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            action.bindingArray[bindingIndex].overridePath = path;
            action.BindingsChanged();
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (ClearOverrides(action, bindingIndex)) action.BindingsChanged();
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            bool changed = false;
            for (int index = 0; index < action.bindingArray.Length; index++) changed |= ClearOverrides(action, index);
            if (changed) action.BindingsChanged();
        }

        static bool ClearOverrides(InputAction action, int bindingIndex)
        {
            ref var binding = ref action.bindingArray[bindingIndex];
            if (!binding.hasOverrides) return false;
            binding.overridePath = binding.overrideInteractions = binding.overrideProcessors = null;
            return true;
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            foreach (var action in actions) action.RemoveAllBindingOverrides();
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default)
            => action.bindingArray[bindingIndex].ToDisplayString(options);

        /// <summary>{"bindings":[{"action":"Map/Action","id":"...","path":"...","interactions":"...","processors":"..."}]} for the overridden bindings.</summary>
        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions) => Json.SaveOverrides(actions);
        public static string SaveBindingOverridesAsJson(this InputAction action) => Json.SaveOverrides(new[] { action });

        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
            => Json.LoadOverrides(actions, json, removeExisting);
        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true)
            => Json.LoadOverrides(new[] { action }, json, removeExisting);

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation { action = action, bindingIndex = bindingIndex };

        /// <summary>Waits for a press of a control that is not excluded and binds it (as "&lt;Layout&gt;/control") to the target binding.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly List<string> excluded = new List<string>();
            readonly List<InputControl> found = new List<InputControl>();
            string cancelPath;
            float wait;
            double matchTime = -1;
            Action<RebindingOperation> onComplete, onCancel;
            internal int bindingIndex = -1;

            public InputAction action { get; internal set; }
            public InputControl selectedControl { get; private set; }
            public ReadOnlyArray<InputControl> candidates => new ReadOnlyArray<InputControl>(found.ToArray());
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithAction(InputAction action) { this.action = action; return this; }
            public RebindingOperation WithTargetBinding(int bindingIndex) { this.bindingIndex = bindingIndex; return this; }
            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { cancelPath = binding; return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { wait = seconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (action == null) throw new InvalidOperationException("No action to rebind");
                if (action.enabled) throw new InvalidOperationException("Cannot rebind action '" + action.name + "' while it is enabled");
                if (started && !completed && !canceled) return this;
                started = true; completed = canceled = false;
                found.Clear(); selectedControl = null; matchTime = -1;
                InputSystem.rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                InputSystem.rebinds.Remove(this);
                onCancel?.Invoke(this);
            }

            public void Complete()
            {
                if (!started || completed || canceled) return;
                InputSystem.rebinds.Remove(this);
                if (selectedControl != null)
                {
                    var device = selectedControl.device;
                    action.ApplyBindingOverride(bindingIndex < 0 ? 0 : bindingIndex, "<" + device.layout + ">/" + selectedControl.name);
                }
                completed = true;
                onComplete?.Invoke(this);
            }

            public void Dispose()
            {
                InputSystem.rebinds.Remove(this);
            }

            /// <summary>
            /// Only button presses reach the operation in this stub, so an axis or stick can never
            /// be picked. Unity's interactive rebinding considers any actuated control.
            /// </summary>
            internal void OnPress(ButtonControl control)
            {
                if (cancelPath != null && ControlPath.Matches(cancelPath, control)) { Cancel(); return; }
                if (excluded.Any(path => ControlPath.Matches(path, control))) return;
                if (!found.Contains(control)) found.Add(control);
                selectedControl ??= control;
                if (matchTime < 0) matchTime = InputSystem.Now;
                if (wait <= 0f) Complete();
            }

            internal void Tick()
            {
                if (matchTime >= 0 && InputSystem.Now - matchTime >= wait) Complete();
            }
        }
    }

    /// <summary>Binding paths: "&lt;Layout&gt;/control", "/DeviceName/control", "*/control", or a device part alone.</summary>
    static class ControlPath
    {
        internal static bool TryParse(string path, out string devicePart, out string controlPart)
        {
            devicePart = controlPart = null;
            if (string.IsNullOrEmpty(path)) return false;
            string text = path.StartsWith("/", StringComparison.Ordinal) ? path.Substring(1) : path;
            int slash = text.StartsWith("<", StringComparison.Ordinal) ? text.IndexOf('/', Math.Max(0, text.IndexOf('>'))) : text.IndexOf('/');
            devicePart = slash < 0 ? text : text.Substring(0, slash);
            controlPart = slash < 0 ? null : text.Substring(slash + 1);
            return devicePart.Length > 0;
        }

        static bool DeviceMatches(string devicePart, InputDevice device)
        {
            if (devicePart == "*") return true;
            if (devicePart.StartsWith("<", StringComparison.Ordinal)) return device.IsLayout(devicePart.Trim('<', '>'));
            return string.Equals(devicePart, device.name, StringComparison.OrdinalIgnoreCase) || device.IsLayout(devicePart);
        }

        internal static IEnumerable<InputControl> Resolve(string path)
        {
            if (!TryParse(path, out var devicePart, out var controlPart)) yield break;
            foreach (var device in InputSystem.Devices.ToArray())
            {
                if (!DeviceMatches(devicePart, device)) continue;
                if (controlPart == null) { yield return device; continue; }
                var control = device.FindChild(controlPart);
                if (control != null) yield return control;
            }
        }

        internal static bool Matches(string path, InputControl control)
        {
            if (control?.device == null || !TryParse(path, out var devicePart, out var controlPart)) return false;
            return DeviceMatches(devicePart, control.device) && (controlPart == null || string.Equals(controlPart, control.name, StringComparison.OrdinalIgnoreCase));
        }
    }

    static class Json
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static IEnumerable<JsonNode> Array(JsonNode node) => node is JsonArray array ? array.Where(n => n != null) : Enumerable.Empty<JsonNode>();
        internal static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : node is JsonValue other ? other.ToJsonString() : null;
        internal static bool Flag(JsonNode node) => node is JsonValue value && (value.TryGetValue(out bool flag) ? flag : value.TryGetValue(out string text) && bool.TryParse(text, out flag) && flag);
        internal static Guid Id(JsonNode node) => Guid.TryParse(Text(node), out var id) ? id : Guid.NewGuid();
        internal static bool Matches(string nameOrId, string name, Guid id)
            => string.Equals(nameOrId, name, StringComparison.OrdinalIgnoreCase)
               || (Guid.TryParse(nameOrId?.Trim('{', '}'), out var wanted) && wanted == id);

        internal static string SaveOverrides(IEnumerable<InputAction> actions)
        {
            var list = new JsonArray();
            foreach (var action in actions)
                foreach (var binding in action.bindingArray)
                {
                    if (!binding.hasOverrides) continue;
                    var entry = new JsonObject { ["action"] = action.ToString(), ["id"] = binding.id.ToString() };
                    if (binding.overridePath != null) entry["path"] = binding.overridePath;
                    if (binding.overrideInteractions != null) entry["interactions"] = binding.overrideInteractions;
                    if (binding.overrideProcessors != null) entry["processors"] = binding.overrideProcessors;
                    list.Add(entry);
                }
            return new JsonObject { ["bindings"] = list }.ToJsonString(Options);
        }

        /// <summary>Entries match bindings by id; an entry without id applies to every binding of its action.
        /// A missing field leaves that part without override.</summary>
        internal static void LoadOverrides(IEnumerable<InputAction> actions, string json, bool removeExisting)
        {
            var all = actions.ToArray();
            var entries = Array(JsonNode.Parse(json)?["bindings"]).ToArray();
            if (removeExisting) foreach (var action in all) action.RemoveAllBindingOverrides();
            foreach (var entry in entries)
            {
                bool hasId = Guid.TryParse(Text(entry["id"]), out var id);
                string actionName = Text(entry["action"]);
                foreach (var action in all)
                {
                    bool changed = false;
                    for (int index = 0; index < action.bindingArray.Length; index++)
                    {
                        ref var binding = ref action.bindingArray[index];
                        if (hasId ? binding.id != id : !(string.Equals(actionName, action.name, StringComparison.OrdinalIgnoreCase) || string.Equals(actionName, action.ToString(), StringComparison.OrdinalIgnoreCase))) continue;
                        binding.overridePath = Text(entry["path"]);
                        binding.overrideInteractions = Text(entry["interactions"]);
                        binding.overrideProcessors = Text(entry["processors"]);
                        changed = true;
                    }
                    if (changed) action.BindingsChanged();
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>An asset that points at an action.</summary>
    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public void Set(InputAction action) => this.action = action;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module; the stand-in's UI takes no pointer or navigation input.</summary>
    public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour { }
}
