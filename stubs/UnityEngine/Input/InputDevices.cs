// Stand-in for the engine's input devices (UnityEngine.InputSystem): devices keep key state set by queued state events, stepped by InputSystem.Update; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only added and removed are reported in this stub. Unity's enum also has disconnected,
    /// reconnected, enabled, disabled and other changes.
    /// </summary>
    public enum InputDeviceChange { Added, Removed }
    public enum InputControlLayoutChange { Added, Removed, Replaced }

    public static class InputSystem
    {
        static readonly List<InputDevice> devices_ = new List<InputDevice>();
        static readonly List<(InputDevice device, IInputStateTypeInfo state)> queue = new List<(InputDevice, IInputStateTypeInfo)>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        /// <summary>Counts input updates; "this frame" means "in the latest update".</summary>
        internal static int updateStep;

        // The frame's input update runs when the player loop renders, so what is queued during a frame
        // is seen as "this frame" by the next frame's FixedUpdate/Update/LateUpdate.
        static InputSystem() { PlayerLoop.rendering += Update; }

        /// <summary>The project-wide actions; the game (or host) assigns them.</summary>
        public static InputActionAsset actions { get; set; }
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(devices_.ToArray());

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        /// <summary>
        /// This event is never raised in this stub, which has no layout registration.
        /// </summary>
        public static event Action<string, InputControlLayoutChange> onLayoutChange;
        public static event Action<object, InputActionChange> onActionChange;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            // The given name, or else the type name, is used as it stands. Unity makes a taken
            // name unique by adding a number, while here two keyboards would both be named
            // "Keyboard".
            if (!string.IsNullOrEmpty(name)) device.name = name;
            devices_.Add(device);
            device.added = true;
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !devices_.Remove(device)) return;
            device.added = false;
            device.OnRemoved();
            foreach (var other in devices_) if (other.GetType() == device.GetType()) other.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // The time argument is ignored in this stub; Unity stamps the event with it.
            queue.Add((device, state));
        }

        /// <summary>One input update: applies the queued events in order and records presses and releases
        /// of controls and enabled actions for this step. The player loop calls it once a frame before Update.</summary>
        public static void Update()
        {
            updateStep++;
            var pending = queue.ToArray();
            queue.Clear();
            foreach (var (device, state) in pending)
            {
                if (!device.added) continue;
                var pressed = new List<ButtonControl>();
                device.ApplyState(state, pressed);
                foreach (var action in enabledActions.ToArray()) action.Evaluate();
                foreach (var control in pressed)
                    foreach (var operation in rebinds.ToArray()) operation.OnPress(control);
            }
            foreach (var operation in rebinds.ToArray()) operation.Tick();
        }

        internal static IEnumerable<InputDevice> Devices => devices_;
        internal static void RaiseActionChange(object subject, InputActionChange change) => onActionChange?.Invoke(subject, change);
        internal static double Now => Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>A control of a device: a name inside the device, resolved by binding paths.</summary>
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + name;
        public abstract float EvaluateMagnitude();
        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputDevice : InputControl
    {
        protected readonly List<InputControl> children = new List<InputControl>();
        protected InputDevice() { device = this; name = GetType().Name; displayName = name; }
        public bool added { get; internal set; }
        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(children.ToArray());
        public override float EvaluateMagnitude() => 0f;
        internal abstract void ApplyState(IInputStateTypeInfo state, List<ButtonControl> pressed);
        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }

        internal InputControl FindChild(string controlName)
        {
            foreach (var control in children)
                if (string.Equals(control.name, controlName, StringComparison.OrdinalIgnoreCase)) return control;
            return null;
        }

        /// <summary>True when this device is of the layout (its type or a base type), e.g. "Keyboard".</summary>
        internal bool IsLayout(string layout)
        {
            for (var type = GetType(); type != null && type != typeof(InputControl); type = type.BaseType)
                if (string.Equals(type.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        internal string layout => GetType().Name;
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;
        public static Keyboard current { get; private set; }

        protected Keyboard()
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[KeyboardState.KeyCount];
            var list = new List<KeyControl>();
            foreach (var key in values)
            {
                if (key == Key.None || key == Key.IMESelected) continue;
                string text = key.ToString();
                string controlName = text.StartsWith("Digit", StringComparison.Ordinal) ? text.Substring(5) : char.ToLowerInvariant(text[0]) + text.Substring(1);
                var control = new KeyControl(key) { name = controlName, displayName = Names.Human(controlName), device = this };
                keys[(int)key] = control;
                list.Add(control);
                children.Add(control);
            }
            allKeys = new ReadOnlyArray<KeyControl>(list.ToArray());
        }

        public ReadOnlyArray<KeyControl> allKeys { get; }
        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        /// <summary>
        /// Only these few keys have named properties in this stub. Unity's Keyboard has one for
        /// every key, so any other key must be read through the Key indexer here.
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl bKey => this[Key.B];
        public KeyControl fKey => this[Key.F];
        public KeyControl jKey => this[Key.J];
        public KeyControl pKey => this[Key.P];

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void ApplyState(IInputStateTypeInfo state, List<ButtonControl> pressed)
        {
            if (state is not KeyboardState keyboardState) throw new ArgumentException("Keyboard takes a KeyboardState", nameof(state));
            foreach (var control in allKeys)
                if (control.SetPressed(keyboardState.IsKeyDown(control.keyCode))) pressed.Add(control);
        }
    }

    /// <summary>A mouse: its buttons, which the bindings "&lt;Mouse&gt;/leftButton" and "&lt;Mouse&gt;/rightButton" read.</summary>
    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        readonly ButtonControl[] buttons;

        protected Mouse()
        {
            // Only three buttons exist in this stub. Unity's Mouse also has position, delta,
            // scroll and forward and back buttons, and the MouseState here carries the buttons
            // alone.
            buttons = new[] { "leftButton", "rightButton", "middleButton" }.Select(controlName =>
                new ButtonControl { name = controlName, displayName = Names.Human(controlName), device = this }).ToArray();
            children.AddRange(buttons);
        }

        public ButtonControl leftButton => buttons[(int)MouseButton.Left];
        public ButtonControl rightButton => buttons[(int)MouseButton.Right];

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void ApplyState(IInputStateTypeInfo state, List<ButtonControl> pressed)
        {
            if (state is not MouseState mouseState) throw new ArgumentException("Mouse takes a MouseState", nameof(state));
            for (int button = 0; button < buttons.Length; button++)
                if (buttons[button].SetPressed((mouseState.buttons & (1 << button)) != 0)) pressed.Add(buttons[button]);
        }
    }

    /// <summary>
    /// Unity's enum also has Forward and Back, which this stub lacks.
    /// </summary>
    public enum MouseButton { Left, Right, Middle }

    /// <summary>Keys of a keyboard, in the engine's order (None first).</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    static class Names
    {
        /// <summary>"leftCtrl" -> "Left Ctrl", "t" -> "T", "f6" -> "F6".</summary>
        internal static string Human(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) return "";
            var text = new System.Text.StringBuilder();
            for (int index = 0; index < controlName.Length; index++)
            {
                char c = controlName[index];
                if (index == 0) text.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(controlName[index - 1])) text.Append(' ').Append(c);
                else text.Append(c);
            }
            return text.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        bool value;
        int pressedStep = -1, releasedStep = -1;
        public bool isPressed => value;
        public bool wasPressedThisFrame => pressedStep == InputSystem.updateStep;
        public bool wasReleasedThisFrame => releasedStep == InputSystem.updateStep;
        public float ReadValue() => value ? 1f : 0f;
        public override float EvaluateMagnitude() => ReadValue();

        /// <summary>Sets the state; returns true when it went down now.</summary>
        internal bool SetPressed(bool down)
        {
            if (down == value) return false;
            value = down;
            if (down) pressedStep = InputSystem.updateStep; else releasedStep = InputSystem.updateStep;
            return down;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>A state that can be queued for a device.</summary>
    public interface IInputStateTypeInfo { }

    /// <summary>Which keys are down; default has none.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        internal const int KeyCount = 128;
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null) foreach (var key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            if (bit < 0 || bit >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
            ulong mask = 1UL << (bit & 63);
            if (bit < 64) low = state ? low | mask : low & ~mask;
            else high = state ? high | mask : high & ~mask;
        }
        internal bool IsKeyDown(Key key) { int bit = (int)key; return ((bit < 64 ? low : high) & (1UL << (bit & 63))) != 0; }
    }

    /// <summary>Which mouse buttons are down, one bit a button; default has none.</summary>
    public struct MouseState : IInputStateTypeInfo
    {
        public ushort buttons;
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            buttons = (ushort)(state ? buttons | (1 << (int)button) : buttons & ~(1 << (int)button));
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array.</summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array != null ? array[index] : throw new IndexOutOfRangeException();
        public TValue[] ToArray() => array == null ? Array.Empty<TValue>() : (TValue[])array.Clone();
        public IEnumerator<TValue> GetEnumerator() { if (array != null) foreach (var item in array) yield return item; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
