// The start's game part for a level's interface: the GUIManager with its HUD (inventory slots, stamina bar) and its pause menu (main,
// controls and key-capture pages), laid out on 1920x1080 screen-space canvases as the game's level has them; see README "Run".
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace PeakFortnite.Example
{
    public static class GameInterface
    {
        /// <summary>The game's actions that its controls page lists, in two columns.</summary>
        static readonly string[] ControlRows = { "Jump", "Sprint", "Interact", "Drop", "Crouch", "Emote", "Ping", "PushToTalk" };

        /// <summary>
        /// Builds the whole interface under one GUIManager object and returns it, with the pause
        /// canvas left inactive and handed to GUIManager's non-public pauseMenu field.
        /// </summary>
        public static GUIManager Create()
        {
            // The rebind prompt goes into the localization table before any page exists, so a
            // lookup of PROMPT_REBIND already finds it.
            LocalizedText.table["PROMPT_REBIND"] = "Press a key for @";
            // A single font asset made in memory is shared by every label below.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            var gui = new GameObject("GUIManager").AddComponent<GUIManager>();

            // HUD: three inventory slots at the bottom of the screen and the stamina bar above them.
            gui.hudCanvas = ScreenCanvas("HUD", gui.transform);
            gui.hudCanvasGroup = gui.hudCanvas.gameObject.AddComponent<CanvasGroup>();
            gui.items = new InventoryItemUI[3];
            // Slot places index 0, 1 and 2 at x = -120, 0 and 120, so the three 100-wide slots sit
            // 20 apart around the centre.
            for (int i = 0; i < gui.items.Length; i++) gui.items[i] = Slot(gui.hudCanvas.transform, i, font);
            // At y = -380 the bar's centre is 80 above the slots' centre at -460.
            gui.bar = Node("StaminaBar", gui.hudCanvas.transform, new Vector2(0f, -380f), new Vector2(600f, 30f)).AddComponent<StaminaBar>();
            gui.bar.backing = Picture(gui.bar.gameObject, "UI_StaminaBacking");
            gui.bar.staminaBar = Picture(Node("Bar", gui.bar.transform, Vector2.zero, new Vector2(590f, 20f)), "UI_StaminaFill").rectTransform;
            // The fill (590x20) sits inside the 600x30 backing, and the outline (604x34) reaches 2
            // past the backing on every side.
            gui.bar.staminaBarOutline = Picture(Node("Outline", gui.bar.transform, Vector2.zero, new Vector2(604f, 34f)), "UI_StaminaOutline").rectTransform;

            // Pause menu (hidden until paused): its handler shows one page at a time, the main page first.
            Canvas pause = ScreenCanvas("PauseMenu", gui.transform);
            var handler = pause.gameObject.AddComponent<PauseMenuHandler>();
            // Only the main page is created active; the controls and capture pages start hidden.
            var main = Page<PauseMenuMainPage>(pause.transform, true);
            main.resumeButton = TextButton("Resume", main.transform, new Vector2(0f, 0f), new Vector2(300f, 60f), "RESUME", font);
            // One assignment makes the main page both the handler's starting page and the
            // GUIManager's main page.
            handler.currentPage = gui.pauseMenuMainPage = main;

            var controls = Page<PauseMenuControlsPage>(pause.transform, false);
            Text("Title", controls.transform, new Vector2(0f, 460f), new Vector2(600f, 80f), "CONTROLS", font, 48f).gameObject.AddComponent<LocalizedText>().index = "CONTROLS";
            GameObject scroll = Node("Scroll View", controls.transform, new Vector2(0f, 40f), new Vector2(1400f, 800f));
            scroll.AddComponent<ScrollRect>();
            controls.controlsMenuButtonsParent = Node("Content", scroll.transform, Vector2.zero, new Vector2(1400f, 800f)).transform;
            // This rounds up, so with an odd count the left column takes the extra row. With eight
            // actions each column has four rows, at y = 340, 280, 220 and 160.
            int perColumn = (ControlRows.Length + 1) / 2;
            for (int i = 0; i < ControlRows.Length; i++)
                ControlRow(controls.controlsMenuButtonsParent, ControlRows[i], new Vector2(i < perColumn ? -350f : 350f, 340f - 60f * (i % perColumn)), font);
            controls.backButton = TextButton("Back", controls.transform, new Vector2(-760f, -400f), new Vector2(200f, 50f), "BACK", font);
            controls.restoreAllButton = TextButton("Restore all", controls.transform, new Vector2(700f, -400f), new Vector2(300f, 50f), "RESTORE ALL", font);

            var capture = Page<PauseMenuRebindKeyPage>(pause.transform, false);
            capture.promptText = Text("Prompt", capture.transform, Vector2.zero, new Vector2(1000f, 80f), "", font, 36f);

            pause.gameObject.SetActive(false);
            // pauseMenu is not public, so it is set by reflection; if the field is renamed,
            // GetField returns null and SetValue throws NullReferenceException.
            typeof(GUIManager).GetField("pauseMenu", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gui, pause.gameObject);
            return gui;
        }

        /// <summary>A screen-space canvas whose world units are screen pixels (1920x1080, origin at the bottom left).</summary>
        static Canvas ScreenCanvas(string name, Transform parent)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            var rect = (RectTransform)node.transform;
            // The size is read from Screen when the canvas is made and does not follow a later
            // resize.
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            var canvas = node.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            return canvas;
        }

        /// <summary>A rect of the given size centred on its parent's centre plus position.</summary>
        static GameObject Node(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var node = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)node.transform;
            // Parenting with worldPositionStays false keeps the size and position relative to the
            // parent rather than the world.
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return node;
        }

        static T Page<T>(Transform parent, bool active) where T : UIPage
        {
            var node = new GameObject(typeof(T).Name, typeof(RectTransform));
            // The active state is set before the page component is added, so a hidden page's
            // component is not woken until the page is shown.
            node.SetActive(active);
            var rect = (RectTransform)node.transform;
            rect.SetParent(parent, false);
            // Anchors at the parent's corners with zero offsets stretch the page over its whole
            // parent.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return node.AddComponent<T>();
        }

        static Image Picture(GameObject node, string sprite)
        {
            var image = node.AddComponent<Image>();
            image.sprite = new Sprite { name = sprite };
            return image;
        }

        static TextMeshProUGUI Text(string name, Transform parent, Vector2 position, Vector2 size, string text, TMP_FontAsset font, float fontSize)
        {
            var label = Node(name, parent, position, size).AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = fontSize;
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            return label;
        }

        static Button TextButton(string name, Transform parent, Vector2 position, Vector2 size, string text, TMP_FontAsset font)
        {
            GameObject node = Node(name, parent, position, size);
            Picture(node, "UI_Button");
            var label = Text("Text", node.transform, Vector2.zero, size, text, font, 24f);
            // The button's text doubles as its localization key.
            label.gameObject.AddComponent<LocalizedText>().index = text;
            return node.AddComponent<Button>();
        }

        static InventoryItemUI Slot(Transform parent, int index, TMP_FontAsset font)
        {
            var size = new Vector2(100f, 100f);
            var slot = Node("Item " + index, parent, new Vector2((index - 1) * 120f, -460f), size).AddComponent<InventoryItemUI>();
            slot.fill = Picture(Node("Fill", slot.transform, Vector2.zero, size), "UI_SlotFill");
            slot.outline = Picture(Node("Outline", slot.transform, Vector2.zero, size), "UI_SlotOutline");
            slot.icon = Node("Icon", slot.transform, Vector2.zero, size).AddComponent<RawImage>();
            slot.selectedSlotIcon = Picture(Node("Selected", slot.transform, new Vector2(0f, -60f), new Vector2(30f, 30f)), "UI_SlotSelected");
            slot.nameText = Text("Name", slot.transform, new Vector2(0f, 70f), new Vector2(200f, 30f), "", font, 20f);
            slot.fuelBar = Node("Fuel", slot.transform, new Vector2(0f, -45f), new Vector2(90f, 8f));
            slot.fuelBarFill = Picture(Node("Fill", slot.fuelBar.transform, Vector2.zero, new Vector2(90f, 8f)), "UI_FuelFill");
            slot.fuelBar.SetActive(false);
            return slot;
        }

        /// <summary>One rebind row: the action's name, its key button, a reset button and a hidden conflict warning.</summary>
        static void ControlRow(Transform parent, string action, Vector2 position, TMP_FontAsset font)
        {
            GameObject node = Node(action, parent, position, new Vector2(600f, 50f));
            var row = node.AddComponent<PauseMenuRebindButton>();
            row.inputActionName = action;
            var description = Text("Description", node.transform, new Vector2(-150f, 0f), new Vector2(300f, 50f), action.ToUpperInvariant(), font, 24f);
            row.inputDescriptionText = description.gameObject.AddComponent<LocalizedText>();
            row.inputDescriptionText.index = action.ToUpperInvariant();
            row.inputDescriptionText.tmp = description;
            row.rebindButton = TextButton("Rebind", node.transform, new Vector2(120f, 0f), new Vector2(160f, 50f), "", font);
            row.resetButton = TextButton("Reset", node.transform, new Vector2(250f, 0f), new Vector2(50f, 50f), "", font);
            row.warning = Node("Warning", node.transform, new Vector2(290f, 0f), new Vector2(20f, 20f));
            row.warning.SetActive(false);
        }
    }
}
