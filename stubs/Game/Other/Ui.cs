// Stand-in for the game's UI and input-prompt classes (UIPage, UIPageHandler, LocalizedText, InputScheme, InputHandler, InputSpriteData): keep state, draw nothing; see README.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public enum InputScheme { Keyboard, Gamepad }

/// <summary>Text looked up by key in a table the host may fill; a missing key answers itself.</summary>
public partial class LocalizedText : MonoBehaviour
{
    public static readonly Dictionary<string, string> table = new Dictionary<string, string>();
    public string index;
    public bool autoSet = true;
    public TMP_Text tmp;

    private void Awake() { if (tmp == null) tmp = GetComponent<TMP_Text>(); }

    public static string GetText(string id, bool printDebug = true) =>
        id != null && table.TryGetValue(id, out string text) ? text : id;

    public void RefreshText() { if (autoSet && tmp != null && !string.IsNullOrEmpty(index)) tmp.text = GetText(index); }
}

/// <summary>Binding paths and prompt sprite tags from the actions' current bindings.</summary>
public partial class InputSpriteData : ScriptableObject
{
    public TMP_SpriteAsset keyboardSprites;

    public static string GetBindingPath(string actionName, InputScheme scheme, out bool overridden)
    {
        overridden = false;
        InputAction action = InputSystem.actions?.FindAction(actionName);
        if (action == null) return null;
        string device = scheme == InputScheme.Keyboard ? "<Keyboard>" : "<Gamepad>";
        foreach (InputBinding binding in action.bindings)
        {
            string path = binding.effectivePath;
            if (path == null || (!path.StartsWith(device, StringComparison.Ordinal) &&
                !(scheme == InputScheme.Keyboard && path.StartsWith("<Mouse>", StringComparison.Ordinal)))) continue;
            overridden = !string.IsNullOrEmpty(binding.overridePath);
            return path;
        }
        return null;
    }

    public string GetSpriteTagFromInputPathKeyboard(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        return "<sprite name=\"" + path.Substring(path.LastIndexOf('/') + 1) + "\">";
    }
}

namespace Zorro.ControllerSupport
{
    public partial class InputHandler : RetrievableResourceSingleton<InputHandler>
    {
        public static InputScheme currentScheme = InputScheme.Keyboard;
        public Action<InputScheme> InputSchemeChanged;
        public static InputScheme GetCurrentUsedInputScheme() => currentScheme;
    }
}

namespace Zorro.UI
{
    public partial class UIPage : MonoBehaviour { }

    public partial class UIPageHandler : MonoBehaviour { }
}
