// Stand-in for the game's HUD classes (GUIManager, InventoryItemUI, StaminaBar, PauseMenuMainPage): hold the UI objects the host gives them, draw nothing; see README.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

public partial class InventoryItemUI : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public RawImage icon;
    public Image fill, outline, fuelBarFill, selectedSlotIcon;
    public GameObject fuelBar, backpackFilledSlotsObject;
    public RectTransform rectTransform => (RectTransform)transform;
}

public partial class StaminaBar : MonoBehaviour
{
    public Image backing;
    public RectTransform staminaBar, staminaBarOutline;
}

public partial class PauseMenuMainPage : UIPage
{
    public Button resumeButton;
}

/// <summary>Found through the static instance set in Awake. The pause menu is an object that UpdatePaused toggles on the local pause input and the resume button hides.</summary>
public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public Canvas hudCanvas;
    public CanvasGroup hudCanvasGroup;
    public InventoryItemUI[] items = new InventoryItemUI[0];
    public InventoryItemUI temporaryItem, backpack;
    public StaminaBar bar;
    public PauseMenuMainPage pauseMenuMainPage;
    public bool windowBlockingInput, wheelActive, windowShowingCursor;
    [SerializeField] private GameObject pauseMenu;

    public static bool InPauseMenu => instance != null && instance.pauseMenu != null && instance.pauseMenu.activeSelf;

    private void Awake() => instance = this;

    private void Start()
    {
        if (pauseMenuMainPage != null && pauseMenuMainPage.resumeButton != null)
            pauseMenuMainPage.resumeButton.onClick.AddListener(() => SetPaused(false));
    }

    public void UpdatePaused()
    {
        Character local = Character.localCharacter;
        if (local == null || local.input == null || !local.input.pauseWasPressed) return;
        SetPaused(!InPauseMenu);
    }

    private void SetPaused(bool paused)
    {
        if (pauseMenu == null) return;
        pauseMenu.SetActive(paused);
        windowBlockingInput = paused;
        windowShowingCursor = paused;
    }

    /// <summary>The prompt is drawn by the game; nothing to refresh here.</summary>
    public void RefreshInteractablePrompt() { }
}
