// Stand-in for the game's pause-menu controls pages and rebinding (PauseMenuHandler, PauseMenuControlsPage, PauseMenuRebindButton, PauseMenuRebindKeyPage, Rebinding): buttons wired to their pages, keys captured through the input system, draws nothing; see README.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.UI;

public partial class PauseMenuHandler : UIPageHandler
{
    public InputActionReference backButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class PauseMenuControlsPage : UIPage
{
    public Button backButton, restoreAllButton;
    public Transform controlsMenuButtonsParent;
    private PauseMenuRebindButton[] controlsMenuButtons;
    private bool initializedButtons;

    private void Awake()
    {
        if (backButton != null) backButton.onClick.AddListener(BackClicked);
        if (restoreAllButton != null) restoreAllButton.onClick.AddListener(OnResetClicked);
    }

    /// <summary>Finds the rebind rows under the page once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (initializedButtons) return;
        Transform parent = controlsMenuButtonsParent != null ? controlsMenuButtonsParent : transform;
        controlsMenuButtons = parent.GetComponentsInChildren<PauseMenuRebindButton>(true);
        initializedButtons = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeviceChange() { }

    /// <summary>Returns to the pause menu's main page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BackClicked() => GetComponentInParent<UIPageHandler>(true)?.TransistionToPage<PauseMenuMainPage>();

    /// <summary>Removes every binding override of the game's actions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnResetClicked()
    {
        if (InputSystem.actions != null) InputSystem.actions.RemoveAllBindingOverrides();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetFirstSelectedGameObject()
        => controlsMenuButtons != null && controlsMenuButtons.Length > 0 && controlsMenuButtons[0].rebindButton != null
            ? controlsMenuButtons[0].rebindButton.gameObject : null;
}

public partial class PauseMenuRebindButton : MonoBehaviour
{
    public string inputActionName;
    public Button rebindButton, resetButton;
    public LocalizedText inputDescriptionText;
    public GameObject warning;
    public string currentBindingPath;
    public bool allowAxisBinding = true;
    public Color defaultTextColor = Color.white, overriddenTextColor = Color.yellow;
    private InputAction inputAction;
    private UIPageHandler pageHandler;

    private void Awake()
    {
        if (rebindButton != null) rebindButton.onClick.AddListener(OnRebindClicked);
        if (resetButton != null) resetButton.onClick.AddListener(OnResetClicked);
    }

    public void Init(UIPageHandler handler)
    {
        pageHandler = handler;
        GetInputAction();
    }

    public InputAction GetInputAction() => inputAction ??= InputSystem.actions?.FindAction(inputActionName);

    /// <summary>Opens the key capture page for this row's action.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRebindClicked()
    {
        PauseMenuRebindKeyPage.inputAction = GetInputAction();
        pageHandler?.TransistionToPage<PauseMenuRebindKeyPage>();
    }

    /// <summary>Removes this row's overrides and saves the rebinds.</summary>
    private void OnResetClicked()
    {
        GetInputAction()?.RemoveAllBindingOverrides();
        Rebinding.SaveRebindingsToFile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBindingVisuals(PauseMenuRebindButton[] allButtons, InputScheme scheme)
    {
        currentBindingPath = InputSpriteData.GetBindingPath(inputActionName, scheme, out _);
    }
}

public partial class PauseMenuRebindKeyPage : UIPage
{
    internal static InputAction inputAction;
    private static InputScheme forcedInputScheme;
    public TMP_Text promptText;
    private InputActionRebindingExtensions.RebindingOperation rebindOperation;

    /// <summary>Starts an interactive rebind of the captured action (disabled while it captures). A captured key is saved; on
    /// completion or cancel the action is enabled again as it was and the controls page comes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected internal override void OnPageEnter()
    {
        if (inputAction == null) return;
        rebindOperation?.Dispose();
        InputAction action = inputAction;
        bool wasEnabled = action.enabled;
        action.Disable();
        void Finish(bool captured)
        {
            if (wasEnabled) action.Enable();
            if (captured) Rebinding.SaveRebindingsToFile();
            GetComponentInParent<UIPageHandler>(true)?.TransistionToPage<PauseMenuControlsPage>();
        }
        rebindOperation = action.PerformInteractiveRebinding()
            .OnComplete(_ => Finish(true)).OnCancel(_ => Finish(false));
        rebindOperation.Start();
    }
}

public static partial class Rebinding
{
    /// <summary>Stores the actions' overrides as "rebinds" in the player prefs.</summary>
    public static void SaveRebindingsToFile(InputActionAsset actions = null)
    {
        InputActionAsset asset = actions ?? InputSystem.actions;
        if (asset != null) PlayerPrefs.SetString("rebinds", asset.SaveBindingOverridesAsJson());
    }

    /// <summary>Applies the saved overrides ("rebinds" in the player prefs) to the actions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadRebindingsFromFile(InputActionAsset actions = null)
    {
        InputActionAsset asset = actions ?? InputSystem.actions;
        string saved = PlayerPrefs.GetString("rebinds", "");
        if (asset != null && !string.IsNullOrEmpty(saved)) asset.LoadBindingOverridesFromJson(saved);
    }
}
