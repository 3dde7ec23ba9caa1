/*
 * Adds a building-bindings view to the pause menu's Controls page. It clones the page's own rebind
 * rows and back button, and Harmony patches on the page, its rows, the key-capture page and the
 * pause handler switch between the native view and the building view. Attach adds one instance per
 * page when the page enables. EnsureViewCore finds the two native key columns, clones one row per
 * building definition and creates three menu buttons. SetBuilding saves, hides and later restores
 * the native content through CanvasGroups. LateUpdate reapplies visibility and layout every frame,
 * and any exception marks the instance failed and tears its view down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PeakFortnite.Core;
using TMPro;
using Zorro.Core;
using Zorro.ControllerSupport;
using Zorro.UI;
using Zorro.UI.Modal;

namespace PeakFortnite.Runtime;

/// <summary>Building bindings page that reuses the native Controls widgets and keyboard capture.</summary>
internal sealed class NativeBuildBindingsMenu : MonoBehaviour
{
    /// <summary>
    /// The Controls page this component sits on, set by Attach when the component is added; view
    /// code dereferences it without null checks.
    /// </summary>
    private PauseMenuControlsPage? _page;
    /// <summary>
    /// Full-page container for the cloned rows. It is null until EnsureViewCore finishes and again
    /// after RemoveView, and most methods treat a null body as "not built".
    /// </summary>
    private GameObject? _body;
    /// <summary>
    /// The entry button opens the building view, and the two toggles flip the simple build and
    /// simple edit settings. All three are back-button clones parented to the page rather than the
    /// body, so they stay visible in the native view.
    /// </summary>
    private Button? _entry; private Button? _simpleBuildToggle, _simpleEditToggle;
    private TMP_Text? _entryText, _simpleBuildText, _simpleEditText;
    /// <summary>
    /// _simpleBuild is the mode last applied by RefreshMode, so the visible row list is rebuilt
    /// only when the setting changes.
    /// </summary>
    private TMP_Text? _title; private bool _simpleBuild;
    private LocalizedText? _titleLocalization;
    /// <summary>
    /// Title text and localization flags, saved on entering the building view and written back on
    /// leaving it.
    /// </summary>
    private string _baseTitle = "CONTROLS";
    private bool _titleAutoSet, _titleEnabled;
    private string BuildingTitle => _simpleBuild ? "SIMPLE BUILD BINDINGS" : "FORTNITE BUILDING";
    /// <summary>
    /// Reflected private fields: the page's cached row array and its initialized flag, each row's
    /// action, and the key page's input action and forced scheme. The key page fields are read with
    /// a null target, so they are static.
    /// </summary>
    private static readonly FieldInfo CachedRows = AccessTools.Field(typeof(PauseMenuControlsPage), "controlsMenuButtons");
    private static readonly FieldInfo InitializedRows = AccessTools.Field(typeof(PauseMenuControlsPage), "initializedButtons");
    private static readonly FieldInfo RowAction = AccessTools.Field(typeof(PauseMenuRebindButton), "inputAction");
    private static readonly FieldInfo CapturedAction = AccessTools.Field(typeof(PauseMenuRebindKeyPage), "inputAction");
    private static readonly FieldInfo CaptureScheme = AccessTools.Field(typeof(PauseMenuRebindKeyPage), "forcedInputScheme");
    /// <summary>
    /// Every live instance, so Release can tear all of them down.
    /// </summary>
    private static readonly List<NativeBuildBindingsMenu> Menus = [];
    /// <summary>
    /// _allRows holds one Row per definition in definition order. _rows is the subset visible in
    /// the current mode and drives layout, navigation, key labels and conflict checks.
    /// </summary>
    private readonly List<Row> _allRows = [], _rows = [];
    /// <summary>
    /// All native non-building rows found at build time, including hidden ones, used only for
    /// conflict warnings.
    /// </summary>
    private readonly List<PauseMenuRebindButton> _nativeRows = [];
    /// <summary>
    /// Root objects of native page content that the building view hides, filled by
    /// CollectBaseContent.
    /// </summary>
    private readonly List<GameObject> _baseElements = [];
    private readonly Dictionary<GameObject, bool> _baseVisibility = [];
    /// <summary>
    /// activeSelf and CanvasGroup values per root, recorded by SnapshotBaseVisibility and replayed
    /// by RestoreBaseVisibility.
    /// </summary>
    private readonly Dictionary<GameObject, NativeCanvasState> _baseCanvas = [];
    /// <summary>
    /// Links a cloned native row to the text that shows its key and to the building definition it
    /// edits.
    /// </summary>
    private sealed class Row
    {
        public PauseMenuRebindButton Button = null!; public TMP_Text Key = null!;
        public BuildBindingDefinition Definition = null!;
        public string ActionName
            => Definition.ActionName;
        public string DisplayName => Definition.DisplayName;
    }
    /// <summary>
    /// Saved CanvasGroup values for one native root. Added marks a group this code created, and
    /// RemoveView destroys only those.
    /// </summary>
    private sealed class NativeCanvasState
    {
        public CanvasGroup Group = null!;
        public bool Added, Interactable, Blocks;
        public float Alpha;
    }
    /// <summary>
    /// True only when the page carries this component and that component is showing the building
    /// view.
    /// </summary>
    internal static bool IsBuildingPage(PauseMenuControlsPage page)
        => page != null && page.GetComponent<NativeBuildBindingsMenu>() is { } menu
           ? menu._building : false;

    /// <summary>
    /// Returns the logged geometry summary, or a fixed message when the page has no view.
    /// </summary>
    internal static string DescribeGeometry(PauseMenuControlsPage page)
    {
        NativeBuildBindingsMenu? view = page != null ? page.GetComponent<NativeBuildBindingsMenu>() : null;
        return view != null ? view.GeometryDescription() : "Fortnite view unavailable";
    }

    /// <summary>
    /// Prefix attaches before the native OnEnable runs, restoring saved native visibility when the
    /// building view is open. Postfix builds or refreshes the view, captures geometry from the
    /// freshly enabled layout and reapplies the building state.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuControlsPage), "OnEnable")]
    private static class AttachViewPatch
    {
        private static void Prefix(PauseMenuControlsPage __instance) => Attach(__instance);

        private static void Postfix(PauseMenuControlsPage __instance)
        {
            NativeBuildBindingsMenu view = __instance.GetComponent<NativeBuildBindingsMenu>();
            view?.EnsureView();
            view?.CaptureGeometry();
            view?.ApplyVisibility();
        }
    }
    /// <summary>
    /// A device change lets native code rearrange the page. Prefix first restores the saved native
    /// states so that code sees them unhidden. Postfix then snapshots its result and hides it
    /// again, or, in the native view, rebuilds and remeasures.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuControlsPage), "OnDeviceChange")]
    private static class DeviceChangePatch
    {
        private static void Prefix(PauseMenuControlsPage __instance)
        {
            NativeBuildBindingsMenu? view = __instance.GetComponent<NativeBuildBindingsMenu>();
            if (view != null && view._building) view.RestoreBaseVisibility();
        }

        private static void Postfix(PauseMenuControlsPage __instance)
        {
            NativeBuildBindingsMenu? view = __instance.GetComponent<NativeBuildBindingsMenu>();
            if (view == null) return;
            if (view._building) view.SnapshotBaseVisibility();
            else { view.EnsureView(); view.CaptureGeometry(); }
            view.ApplyVisibility();
        }
    }
    /// <summary>
    /// The native back handler runs only when HandleBack did not consume the press. A missing
    /// component yields null, which is not true, so the native handler runs.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuControlsPage), "BackClicked")]
    private static class BackButtonPatch
    {
        private static bool Prefix(PauseMenuControlsPage __instance)
            => __instance.GetComponent<NativeBuildBindingsMenu>()?.HandleBack() != true;
    }
    /// <summary>
    /// In the building view the native reset-all is skipped in favour of a confirmation that resets
    /// only building rows.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuControlsPage), "OnResetClicked")]
    private static class ResetDefaultsPatch
    {
        private static bool Prefix(PauseMenuControlsPage __instance)
        {
            NativeBuildBindingsMenu? view = __instance.GetComponent<NativeBuildBindingsMenu>();
            if (view == null || !view._building) return true;
            view.ShowResetConfirmation();
            return false;
        }
    }
    /// <summary>
    /// In the building view, the first visible building row becomes the initially selected object.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuControlsPage), "GetFirstSelectedGameObject")]
    private static class NavigationPatch
    {
        private static bool Prefix(PauseMenuControlsPage __instance, ref GameObject? __result)
        {
            NativeBuildBindingsMenu? view = __instance.GetComponent<NativeBuildBindingsMenu>();
            if (view == null || !view._building || view._rows.Count == 0) return true;
            __result = view._rows[0].Button.rebindButton.gameObject;
            return false;
        }
    }
    /// <summary>
    /// While the building view is open, pause or back leaves the building view and skips the
    /// handler's Update for that frame. The character's pause flag is cleared so that the same
    /// press is not handled again.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuHandler), "Update")]
    private static class NativeBackNavigationPatch
    {
        private static bool Prefix(PauseMenuHandler __instance)
        {
            NativeBuildBindingsMenu? view = __instance.currentPage as PauseMenuControlsPage is { } page
                ? page.GetComponent<NativeBuildBindingsMenu>() : null;
            if (view == null || !view._building) return true;
            bool pause = Character.localCharacter != null && Character.localCharacter.input.pauseWasPressed;
            bool back = __instance.backButton?.action?.WasPressedThisFrame() == true;
            if (!pause && !back) return true;
            view.HandleBack();
            if (Character.localCharacter != null) Character.localCharacter.input.pauseWasPressed = false;
            return false;
        }
    }
    /// <summary>
    /// Clicking rebind on a building row leads to the key-capture page. The flag makes the next
    /// OnDisable keep the building view instead of closing it.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuRebindButton), "OnRebindClicked")]
    private static class PreserveViewDuringCapturePatch
    {
        private static void Prefix(PauseMenuRebindButton __instance)
        {
            if (!BuildBindings.IsOwnAction(__instance.inputActionName)) return;
            if (__instance.GetComponentInParent<NativeBuildBindingsMenu>() is { } view && view._building)
                view._leavingForCapture = true;
        }
    }
    /// <summary>
    /// Recomputes each row's warning after the native update. A warning shows only when another
    /// active row with a conflicting action, as decided by BuildBindings.Conflicts, has the same
    /// binding path, compared case-insensitively. An empty path never warns.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuRebindButton), "UpdateBindingVisuals")]
    private static class BindingVisualsPatch
    {
        private static void Postfix(PauseMenuRebindButton __instance,
            PauseMenuRebindButton[] allButtons, InputScheme scheme)
        {
            if (!BuildBindings.Available || __instance.warning == null) return;
            string path = __instance.currentBindingPath;
            bool conflict = false;
            if (!string.IsNullOrEmpty(path))
                foreach (PauseMenuRebindButton other in allButtons)
                    if (other != null && other != __instance && other.gameObject.activeInHierarchy &&
                        BuildBindings.Conflicts(__instance.inputActionName, other.inputActionName) &&
                        string.Equals(path, InputSpriteData.GetBindingPath(other.inputActionName, scheme, out _),
                        StringComparison.OrdinalIgnoreCase))
                    { conflict = true; break; }
            __instance.warning.SetActive(conflict);
        }
    }
    [HarmonyPatch(typeof(PauseMenuRebindKeyPage), "OnPageEnter")]
    private static class CapturePromptPatch
    {
        /// <summary>
        /// For building actions, capture is forced to the keyboard scheme through the static field
        /// before the page enters.
        /// </summary>
        private static void Prefix()
        {
            if (CapturedAction.GetValue(null) is InputAction action && BuildBindings.IsOwnAction(action.name))
                CaptureScheme.SetValue(null, InputScheme.Keyboard);
        }

        /// <summary>
        /// Rewrites the prompt for building actions, putting the matching definition's display name
        /// in place of each "@" in the localized prompt.
        /// </summary>
        private static void Postfix(PauseMenuRebindKeyPage __instance)
        {
            if (CapturedAction.GetValue(null) is InputAction action && BuildBindings.IsOwnAction(action.name) &&
                __instance.promptText != null)
                foreach (BuildBindingDefinition definition in BuildBindings.Definitions)
                    if (definition.ActionName == action.name)
                    { __instance.promptText.text = LocalizedText.GetText("PROMPT_REBIND", true).Replace("@", definition.DisplayName); break; }
        }
    }
    /// <summary>
    /// Entry point for opening the building view directly: attaches if needed, builds, then
    /// switches.
    /// </summary>
    internal static void OpenBuildingPage(PauseMenuControlsPage page)
    {
        Attach(page);
        NativeBuildBindingsMenu? menu = page != null ? page.GetComponent<NativeBuildBindingsMenu>() : null;
        menu?.EnsureView();
        menu?.SetBuilding(true);
    }
    /// <summary>
    /// If registration fails, an existing view is switched to the native view and nothing is built.
    /// Any exception removes that instance's view and marks it failed, which stops later rebuilds.
    /// </summary>
    private static void Attach(PauseMenuControlsPage? page)
    {
        if (page == null) return;
        NativeBuildBindingsMenu? view = page.GetComponent<NativeBuildBindingsMenu>();
        try
        {
            if (!BuildBindings.EnsureRegistered()) { if (view != null) view.SetBuilding(false); return; }
            if (view == null)
            {
                view = page.gameObject.AddComponent<NativeBuildBindingsMenu>();
                view._page = page;
                Menus.Add(view);
            }
            if (view._body != null) view.EnsureView();
            // Runs from the OnEnable prefix, so native code starts from the saved native states.
            if (view._building) view.RestoreBaseVisibility();
        }
        catch (Exception exception)
        {
            if (view != null) { view.RemoveView(); view._failed = true; }
            Debug.LogWarning("Fortnite controls view unavailable: " + exception.Message);
        }
    }
    /// <summary>
    /// _building tracks whether the building view is shown. _failed is set after any exception and
    /// never cleared, so the view stays off for this instance.
    /// </summary>
    private bool _building, _failed;
    private bool _leavingForCapture;
    /// <summary>
    /// True while the reset confirmation opened by this instance is up; cleared by the modal's
    /// close callback or by CloseOwnedModal.
    /// </summary>
    private bool _ownsModal;
    /// <summary>
    /// Navigation of the back and restore buttons, saved on entering the building view and written
    /// back on leaving.
    /// </summary>
    private Navigation _backNavigation, _restoreNavigation;
    /// <summary>
    /// Topmost native row of each column and the page-local offset from one row to the next.
    /// </summary>
    private RectTransform? _leftReference, _rightReference;
    private Vector3 _leftStride, _rightStride;
    /// <summary>
    /// Page-local pose of a native element. Scale is relative to the page's lossy scale, so
    /// CopyRect can rebuild it under any parent.
    /// </summary>
    private struct NativeGeometry
    {
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;
        internal Vector2 Size, Pivot;
    }
    private NativeGeometry _leftGeometry, _rightGeometry, _backGeometry;
    private Vector2 _pageSize;
    private string _leftSource = "unknown", _rightSource = "unknown";

    private void EnsureView()
    {
        try
        {
            EnsureViewCore();
        }
        catch (Exception exception)
        {
            RemoveView();
            _failed = true;
            Debug.LogWarning("Fortnite controls view unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Either re-points existing clones or builds the whole view once. A silent early return leaves
    /// _body null, so LateUpdate retries every frame until the native page is ready.
    /// </summary>
    private void EnsureViewCore()
    {
        if (_failed) return;
        if (_body != null)
        {
            // Already built: each clone's private action field is pointed at the current action
            // from BuildBindings before the mode is refreshed.
            foreach (Row row in _allRows)
                if (row.Button != null)
                    RowAction.SetValue(row.Button, BuildBindings.GetAction(row.ActionName));
            RefreshMode();
            return;
        }
        // Candidate native rows are rows for non-building actions that have description text, a
        // rebind button and a reset button.
        List<PauseMenuRebindButton> rows = [];
        foreach (PauseMenuRebindButton button in _page!.GetComponentsInChildren<PauseMenuRebindButton>(true))
            if (!BuildBindings.IsOwnAction(button.inputActionName) && button.inputDescriptionText?.tmp != null &&
                button.rebindButton != null && button.resetButton != null)
                rows.Add(button);
        if (rows.Count < 2 || _page.backButton == null) return;
        UIPageHandler? handler = _page.GetComponentInParent<UIPageHandler>();
        if (handler == null) return;

        // Forces layout first so that the positions measured below match the current frame.
        Canvas.ForceUpdateCanvases();
        List<PauseMenuRebindButton> visible = [];
        foreach (PauseMenuRebindButton row in rows)
            if (IsVisibleKeyboardRow(row)) visible.Add(row);
        if (visible.Count < 2) return;
        // Rows are sorted by key X and the columns split at the widest gap. For example, X values
        // -300, -300, -290, 200 and 210 give gaps 0, 10, 490 and 10, so split is 3: three rows on
        // the left and two on the right.
        visible.Sort((a, b) => LocalKeyPosition(a).x.CompareTo(LocalKeyPosition(b).x));
        int split = -1;
        float width = 0f;
        for (int i = 1; i < visible.Count; i++)
        {
            float delta = LocalKeyPosition(visible[i]).x - LocalKeyPosition(visible[i - 1]).x;
            if (delta > width) { width = delta; split = i; }
        }
        // If every key shares one X, the widest gap stays 0. The exception is caught by
        // EnsureView, which marks the view failed.
        if (split < 1 || width < 1f) throw new InvalidOperationException("Native Controls columns could not be located");
        List<PauseMenuRebindButton> left = visible.GetRange(0, split);
        List<PauseMenuRebindButton> right = visible.GetRange(split, visible.Count - split);
        // Both columns are sorted top-down by descending Y, so index 0 is each column's reference
        // row.
        left.Sort((a, b) => LocalKeyPosition(b).y.CompareTo(LocalKeyPosition(a).y));
        right.Sort((a, b) => LocalKeyPosition(b).y.CompareTo(LocalKeyPosition(a).y));
        // Store one exact page-local anchor and one native row stride per column.
        // Applying a shared average to both columns does not preserve their separate top offsets.
        _leftReference = left[0].transform as RectTransform;
        _rightReference = right[0].transform as RectTransform;
        _leftStride = NativeStride(left);
        _rightStride = NativeStride(right);
        _leftSource = left[0].name + " [" + left[0].inputActionName + "]";
        _rightSource = right[0].name + " [" + right[0].inputActionName + "]";
        CaptureGeometry();
        foreach (PauseMenuRebindButton row in rows) _nativeRows.Add(row);
        // The title is the first text outside the rows and the back and restore buttons whose text
        // or localization key is CONTROLS. The other texts are gathered temporarily for the
        // fallback below.
        TMP_Text[] texts = _page.GetComponentsInChildren<TMP_Text>(true);
        foreach (TMP_Text text in texts)
        {
            if (text.GetComponentInParent<PauseMenuRebindButton>() != null ||
                text.transform.IsChildOf(_page.backButton.transform) ||
                (_page.restoreAllButton != null && text.transform.IsChildOf(_page.restoreAllButton.transform))) continue;
            LocalizedText? localization = text.GetComponent<LocalizedText>();
            if (_title == null && (string.Equals(text.text.Trim(), "CONTROLS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(localization?.index, "CONTROLS", StringComparison.OrdinalIgnoreCase)))
            {
                _title = text; _titleLocalization = localization;
            }
            else _baseElements.Add(text.gameObject);
        }
        // Fallback: the largest-font text among those gathered becomes the title.
        if (_title == null)
        {
            foreach (GameObject element in _baseElements)
            {
                TMP_Text? text = element.GetComponent<TMP_Text>();
                if (text != null && (_title == null || text.fontSize > _title.fontSize))
                    _title = text;
            }
            if (_title != null)
            {
                _titleLocalization = _title.GetComponent<LocalizedText>();
                _baseElements.Remove(_title.gameObject);
            }
        }
        // The list was only scratch space for the title search. CollectBaseContent refills it with
        // hideable roots that exclude the title.
        _baseElements.Clear();
        CollectBaseContent(_page.transform);
        // The body stretches over the whole page, starts inactive, and ignores layout so the
        // page's layout group does not move it.
        _body = new GameObject("Fortnite Building bindings view", typeof(RectTransform), typeof(LayoutElement));
        _body.SetActive(false);
        _body.transform.SetParent(_page.transform, false);
        RectTransform bodyRect = _body.GetComponent<RectTransform>();
        bodyRect.anchorMin = Vector2.zero;
        bodyRect.anchorMax = Vector2.one;
        bodyRect.offsetMin = bodyRect.offsetMax = Vector2.zero;
        _body.GetComponent<LayoutElement>().ignoreLayout = true;

        // Every clone copies the topmost left row so that all rows look alike; UpdateGeometry
        // places them afterwards.
        for (int i = 0; i < BuildBindings.Definitions.Count; i++)
        {
            BuildBindingDefinition definition = BuildBindings.Definitions[i];
            PauseMenuRebindButton source = left[0];
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, _body.transform, false);
            clone.name = "Fortnite binding - " + definition.ActionName;
            PauseMenuRebindButton button = clone.GetComponent<PauseMenuRebindButton>();
            PrepareNativeClone(clone);
            button.inputActionName = definition.ActionName;
            button.allowAxisBinding = false;
            button.rebindButton.interactable = true;
            button.resetButton.interactable = true;
            // The description's localization is turned off so the display name written here stays.
            button.inputDescriptionText.autoSet = false;
            button.inputDescriptionText.enabled = false;
            button.inputDescriptionText.tmp.text = definition.DisplayName.ToUpperInvariant();
            TMP_Text label = button.inputDescriptionText.tmp;
            // The label may shrink to 65% of its font size, but not below 10: a 36 pt label can go
            // down to 23.4, while a 12 pt label stops at 10.
            label.enableAutoSizing = true;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = Mathf.Max(10f, label.fontSize * 0.65f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Points the clone's private action field at the building action for this definition.
            RowAction.SetValue(button, BuildBindings.GetAction(definition.ActionName));
            button.Init(handler);
            if (button.warning != null) button.warning.SetActive(false);
            _allRows.Add(new Row { Button = button, Key = PrepareKeyLabel(button), Definition = definition });
        }

        _entry = CreateMenuButton("Fortnite Building controls menu", () => SetBuilding(true), out _entryText);
        _simpleBuildToggle = CreateMenuButton("Fortnite Simple Build setting", ToggleSimpleBuild, out _simpleBuildText);
        _simpleEditToggle = CreateMenuButton("Fortnite Simple Edit setting", ToggleSimpleEdit, out _simpleEditText);
        RefreshMode();
        // Both rings use some of the same rows. Rebuild the native cache and tell its
        // callback loop that this separate ring has already been initialized.
        CachedRows.SetValue(_page, _page.GetComponentsInChildren<PauseMenuRebindButton>(true));
        InitializedRows.SetValue(_page, true);
        // Positions the clones from the captured geometry, then applies the current view state.
        UpdateGeometry();
        ApplyVisibility();
        Debug.Log("Fortnite bindings native geometry: " + GeometryDescription());
    }

    /// <summary>
    /// A row counts only if it is active, has non-zero scale and has a binding with a keyboard or
    /// mouse effective path. Only rows laid out for keyboard use therefore decide the columns.
    /// </summary>
    private bool IsVisibleKeyboardRow(PauseMenuRebindButton row)
    {
        if (!row.gameObject.activeInHierarchy || !row.rebindButton.gameObject.activeInHierarchy ||
            !row.inputDescriptionText.tmp.gameObject.activeInHierarchy ||
            !row.inputDescriptionText.tmp.enabled) return false;
        Vector3 scale = row.transform.lossyScale;
        if (Mathf.Abs(scale.x) < 0.0001f || Mathf.Abs(scale.y) < 0.0001f) return false;
        InputAction? action = row.GetInputAction();
        if (action == null) return false;
        foreach (InputBinding binding in action.bindings)
            if (binding.effectivePath != null && (binding.effectivePath.Contains("<Keyboard>") ||
                binding.effectivePath.Contains("<Mouse>"))) return true;
        return false;
    }

    /// <summary>
    /// Walks the page's children and skips the back button, the restore button and the title. It
    /// descends into any child that contains one of them and records every other child as a hide
    /// root, so hiding never covers those three controls.
    /// </summary>
    private void CollectBaseContent(Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child == _page!.backButton.transform || child == _page.restoreAllButton?.transform ||
                child == _title?.transform)
                continue;
            bool containsExpectedControl = false;
            if (_page.backButton.transform.IsChildOf(child) ||
                (_page.restoreAllButton != null && _page.restoreAllButton.transform.IsChildOf(child)) ||
                (_title != null && _title.transform.IsChildOf(child)))
                containsExpectedControl = true;
            if (containsExpectedControl)
                CollectBaseContent(child);
            else
                _baseElements.Add(child.gameObject);
        }
    }

    /// <summary>
    /// Expresses position and rotation in page space, and scale as a component-wise ratio to the
    /// page's lossy scale.
    /// </summary>
    private NativeGeometry ReadGeometry(RectTransform source)
    {
        Vector3 sourceScale = source.lossyScale;
        Vector3 pageScale = _page!.transform.lossyScale;
        return new NativeGeometry
        {
            Position = _page.transform.InverseTransformPoint(source.position),
            Rotation = Quaternion.Inverse(_page.transform.rotation) * source.rotation,
            Scale = new Vector3(sourceScale.x / pageScale.x, sourceScale.y / pageScale.y, sourceScale.z / pageScale.z),
            Size = source.rect.size,
            Pivot = source.pivot
        };
    }

    /// <summary>
    /// Measures only in the native view, while both reference rows are active, because the building
    /// view would otherwise measure its own layout.
    /// </summary>
    private void CaptureGeometry()
    {
        if (_building || _leftReference == null || _rightReference == null ||
            !_leftReference.gameObject.activeInHierarchy || !_rightReference.gameObject.activeInHierarchy)
            return;
        _leftGeometry = ReadGeometry(_leftReference);
        float laterSourceX = ReadGeometry(_rightReference).Position.x;
        // Native rows inside one column share X. The right reference is only
        // the destination of the secondary columns, not itself a row in the primary Y stride.
        _rightGeometry = _leftGeometry;
        _rightGeometry.Position.x = laterSourceX;
        // Both columns therefore start at the same height and step by the left column's stride.
        _rightStride = _leftStride;
        _backGeometry = ReadGeometry(_page!.backButton.transform as RectTransform);
        // The page size is recorded so LateUpdate can detect a resize and remeasure.
        _pageSize = (_page.transform as RectTransform)!.rect.size;
    }

    /// <summary>
    /// One-line summary used for the startup log and for DescribeGeometry.
    /// </summary>
    private string GeometryDescription()
        => string.Format(CultureInfo.InvariantCulture,
            "left={0} start=({1:F1},{2:F1}) size=({3:F1},{4:F1}) strideY={5:F1}; " +
            "right={6} start=({7:F1},{8:F1}) size=({9:F1},{10:F1}) strideY={11:F1}; " +
            "page=({12:F1},{13:F1}) rows={14} baseRoots={15}",
            _leftSource, _leftGeometry.Position.x, _leftGeometry.Position.y,
            _leftGeometry.Size.x, _leftGeometry.Size.y, _leftStride.y,
            _rightSource, _rightGeometry.Position.x, _rightGeometry.Position.y,
            _rightGeometry.Size.x, _rightGeometry.Size.y, _rightStride.y,
            _pageSize.x, _pageSize.y, _rows.Count, _baseElements.Count);

    /// <summary>
    /// Key position is the rebind button's world position expressed in page-local space.
    /// </summary>
    private Vector3 LocalKeyPosition(PauseMenuRebindButton row)
        => _page!.transform.InverseTransformPoint(row.rebindButton.transform.position);

    /// <summary>
    /// Uses the smallest positive gap above 0.1 between consecutive top-down rows: Y values 100, 40
    /// and -20 give a stride of 60 and return (0, -60, 0). A single row, or rows at one height,
    /// fall back to 1.12 row heights in page space, so a 50-unit row gives 56 at equal scales.
    /// </summary>
    private Vector3 NativeStride(List<PauseMenuRebindButton> column)
    {
        float stride = float.PositiveInfinity;
        for (int i = 1; i < column.Count; i++)
        {
            float delta = LocalKeyPosition(column[i - 1]).y - LocalKeyPosition(column[i]).y;
            if (delta > 0.1f) stride = Mathf.Min(stride, delta);
        }
        if (float.IsPositiveInfinity(stride))
        {
            RectTransform row = (RectTransform)column[0].transform;
            stride = _page!.transform.InverseTransformVector(
                row.TransformVector(new Vector3(0f, row.rect.height * 1.12f, 0f))).magnitude;
        }
        return new Vector3(0f, -stride, 0f);
    }

    /// <summary>
    /// Clones the back button, replaces its click event so the native back handler is not kept, and
    /// sets automatic navigation. Text drivers are disabled and the label is stretched with 8-unit
    /// side padding. The clone ignores layout and is reparented to the page so it stays shown while
    /// the body is inactive.
    /// </summary>
    private Button CreateMenuButton(string name, UnityAction onClick, out TMP_Text text)
    {
        GameObject clone = UnityEngine.Object.Instantiate(_page!.backButton.gameObject, _body!.transform, false);
        clone.name = name;
        PrepareNativeClone(clone);
        Button button = clone.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.Automatic;
        button.navigation = navigation;
        DisableTextDrivers(clone);
        text = clone.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = Mathf.Max(10f, text.fontSize * 0.65f);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(8f, 0f);
            text.rectTransform.offsetMax = new Vector2(-8f, 0f);
        }
        LayoutElement layout = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
        layout.ignoreLayout = true;
        clone.transform.SetParent(_page.transform, false);
        clone.SetActive(true);
        return button;
    }

    /// <summary>
    /// Flips the global setting. ApplyVisibility then rebuilds the visible rows through
    /// RefreshMode, and UpdateGeometry lays them out again.
    /// </summary>
    private void ToggleSimpleBuild()
    {
        BuildBindings.SimpleBuildEnabled = !BuildBindings.SimpleBuildEnabled;
        ApplyVisibility();
        UpdateGeometry();
    }

    private void ToggleSimpleEdit()
    {
        BuildBindings.SimpleEditEnabled = !BuildBindings.SimpleEditEnabled;
        ApplyVisibility();
        UpdateGeometry();
    }

    /// <summary>
    /// The simple edit label is updated on every call. The rest runs only when the simple build
    /// mode changed or no rows are visible yet, so a mode that shows no rows rebuilds the list on
    /// every call.
    /// </summary>
    private void RefreshMode()
    {
        if (_simpleEditText != null)
            _simpleEditText.text = BuildBindings.SimpleEditEnabled ? "SIMPLE EDIT: ON" : "SIMPLE EDIT: OFF";
        bool simple = BuildBindings.SimpleBuildEnabled;
        if (_rows.Count > 0 && _simpleBuild == simple) return;
        _simpleBuild = simple;
        if (_entryText != null) _entryText.text = BuildingTitle;
        if (_simpleBuildText != null)
            _simpleBuildText.text = simple ? "SIMPLE BUILD: ON" : "SIMPLE BUILD: OFF";
        _rows.Clear();
        foreach (Row row in _allRows)
        {
            // Rows outside the current mode are deactivated and left out of _rows, so layout,
            // navigation and conflict checks ignore them.
            bool visible = BuildBindingCatalog.IsVisible(row.Definition, simple);
            row.Button.gameObject.SetActive(visible);
            if (visible) _rows.Add(row);
        }
        ConfigureOwnNavigation();
    }

    /// <summary>
    /// The first half, rounded up, fills the left column. With 7 rows, split is 4: rows 0 to 3 sit
    /// at left indices 0 to 3, and rows 4 to 6 at right indices 0 to 2.
    /// </summary>
    private void UpdateGeometry()
    {
        if (_body == null) return;
        int split = (_rows.Count + 1) / 2;
        for (int i = 0; i < _rows.Count; i++)
        {
            bool first = i < split;
            NativeGeometry column = first ? _leftGeometry : _rightGeometry;
            int index = first ? i : i - split;
            CopyRect(_rows[i].Button.transform as RectTransform, column,
                column.Position + (first ? _leftStride : _rightStride) * index, column.Size);
        }
        // The menu buttons form one row below the back button, scaled down together when the total
        // width does not fit.
        if (_entry == null || _simpleBuildToggle == null || _simpleEditToggle == null) return;
        float entry = MenuButtonWidth(_entryText), build = MenuButtonWidth(_simpleBuildText), edit = MenuButtonWidth(_simpleEditText);
        // This is roughly the distance from the back button's left edge to the page's right edge,
        // in the back button's own units.
        float availableWidth = (_page!.transform as RectTransform)!.rect.xMax - _backGeometry.Position.x;
        availableWidth /= Mathf.Max(0.001f, Mathf.Abs(_backGeometry.Scale.x));
        availableWidth += _backGeometry.Size.x * _backGeometry.Pivot.x;
        float total = (_building ? 0f : entry) + build + edit;
        // Max with 1 keeps the ratio positive when the gaps alone exceed the space. For example,
        // 612 available minus two 12-unit gaps leaves 588, and a total of 700 scales every button
        // by 0.84.
        float scale = Mathf.Min(1f, Mathf.Max(1f, availableWidth - 12f * (_building ? 1 : 2)) / total);
        float across = 0f;
        if (!_building) { PositionMenuButton(_entry, across, entry * scale); across += entry * scale + 12f; }
        PositionMenuButton(_simpleBuildToggle, across, build * scale);
        PositionMenuButton(_simpleEditToggle, across + build * scale + 12f, edit * scale);
    }

    /// <summary>
    /// Preferred text width plus 24 units of padding, but never narrower than the back button.
    /// </summary>
    private float MenuButtonWidth(TMP_Text? text)
        => Mathf.Max(_backGeometry.Size.x, text != null ? text.GetPreferredValues(text.text, 10000f, 10000f).x + 24f : 0f);

    /// <summary>
    /// across is measured from the back button's left edge. The pivot offset keeps that edge fixed
    /// when the width changes: a 200-wide back button with pivot 0.5 needs 50 extra for a 300-wide
    /// button. Buttons sit 1.5 back-button heights lower, rotated and scaled like the back button.
    /// </summary>
    private void PositionMenuButton(Button button, float across, float width)
    {
        float pivotOffset = (width - _backGeometry.Size.x) * _backGeometry.Pivot.x;
        Vector3 offset = _backGeometry.Rotation *
            Vector3.Scale(new Vector3(across + pivotOffset, -_backGeometry.Size.y * 1.5f, 0f), _backGeometry.Scale);
        CopyRect(button.transform as RectTransform, _backGeometry, _backGeometry.Position + offset,
            new Vector2(width, _backGeometry.Size.y));
    }

    /// <summary>
    /// Sets explicit navigation over the visible rows. Up from a column's top goes to the restore
    /// button, and down from its bottom goes to the back button. The left column's outer edge and
    /// the right column's outer edge also lead to the back button.
    /// </summary>
    private void ConfigureOwnNavigation()
    {
        int split = (_rows.Count + 1) / 2;
        for (int i = 0; i < _rows.Count; i++)
        {
            bool first = i < split;
            int start = first ? 0 : split;
            int end = first ? split : _rows.Count;
            // The cross-column partner has the same index in the other column, clamped to the last
            // row. With 5 rows, split is 3, so left row 2 pairs with row 4 and right row 3 pairs
            // with row 0.
            int crossing = first ? Mathf.Min(split + i, _rows.Count - 1) : i - split;
            PauseMenuRebindButton row = _rows[i].Button;
            Navigation rebind = row.rebindButton.navigation;
            rebind.mode = Navigation.Mode.Explicit;
            rebind.selectOnUp = i > start ? _rows[i - 1].Button.rebindButton : _page!.restoreAllButton;
            rebind.selectOnDown = i + 1 < end ? _rows[i + 1].Button.rebindButton : _page!.backButton;
            rebind.selectOnLeft = first ? _page!.backButton : _rows[crossing].Button.resetButton;
            rebind.selectOnRight = row.resetButton;
            row.rebindButton.navigation = rebind;
            Navigation reset = row.resetButton.navigation;
            reset.mode = Navigation.Mode.Explicit;
            reset.selectOnUp = i > start ? _rows[i - 1].Button.resetButton : _page!.restoreAllButton;
            reset.selectOnDown = i + 1 < end ? _rows[i + 1].Button.resetButton : _page!.backButton;
            reset.selectOnLeft = row.rebindButton;
            reset.selectOnRight = first ? _rows[crossing].Button.rebindButton : _page!.backButton;
            row.resetButton.navigation = reset;
        }
    }

    /// <summary>
    /// Centred anchors make sizeDelta equal the requested size. The world pose is rebuilt from
    /// page-local values, and the local scale is solved against the actual parent's lossy scale.
    /// </summary>
    private void CopyRect(RectTransform target, NativeGeometry source, Vector3 position, Vector2 size)
    {
        target.anchorMin = target.anchorMax = new Vector2(0.5f, 0.5f);
        target.pivot = source.Pivot;
        target.sizeDelta = size;
        target.SetPositionAndRotation(_page!.transform.TransformPoint(position),
            _page.transform.rotation * source.Rotation);
        Vector3 globalScale = Vector3.Scale(_page.transform.lossyScale, source.Scale);
        // Child layout groups can scale a clone. Correct its local scale within its actual parent.
        Vector3 parentScale = target.parent!.lossyScale;
        target.localScale = new Vector3(globalScale.x / parentScale.x, globalScale.y / parentScale.y,
            globalScale.z / parentScale.z);
    }

    /// <summary>
    /// Records each root's activeSelf and current CanvasGroup values, adding a group where none
    /// exists. A group is created once per root and reused until RemoveView.
    /// </summary>
    private void SnapshotBaseVisibility()
    {
        foreach (GameObject element in _baseElements)
        {
            if (element == null) continue;
            _baseVisibility[element] = element.activeSelf;
            if (!_baseCanvas.TryGetValue(element, out NativeCanvasState? state))
            {
                CanvasGroup? group = element.GetComponent<CanvasGroup>();
                bool added = group == null;
                if (added) group = element.AddComponent<CanvasGroup>();
                state = new NativeCanvasState { Group = group!, Added = added };
                _baseCanvas.Add(element, state);
            }
            // Preserve whatever native controller owns this control when building closes.
            state.Alpha = state.Group.alpha;
            state.Interactable = state.Group.interactable;
            state.Blocks = state.Group.blocksRaycasts;
        }
    }

    /// <summary>
    /// Replays the saved active states and group values, skipping objects that have been destroyed.
    /// </summary>
    private void RestoreBaseVisibility()
    {
        foreach (KeyValuePair<GameObject, bool> visibility in _baseVisibility)
            if (visibility.Key != null) visibility.Key.SetActive(visibility.Value);
        foreach (NativeCanvasState state in _baseCanvas.Values)
        {
            if (state.Group == null) continue;
            state.Group.alpha = state.Alpha;
            state.Group.interactable = state.Interactable;
            state.Group.blocksRaycasts = state.Blocks;
        }
    }

    /// <summary>
    /// Entering is refused while the view is failed or unavailable, or before the body exists.
    /// Asking for the current state only reapplies visibility.
    /// </summary>
    private void SetBuilding(bool building, bool notify = true)
    {
        building &= !_failed && BuildBindings.Available && _body != null;
        if (_building == building) { ApplyVisibility(); return; }
        if (building)
        {
            Canvas.ForceUpdateCanvases();
            // Geometry is captured before _building is set, because CaptureGeometry does nothing
            // once the building view is marked open.
            CaptureGeometry();
            SnapshotBaseVisibility();
            _backNavigation = _page!.backButton.navigation;
            Navigation stackedBack = _backNavigation;
            // Back and restore use automatic navigation while the building view is open; their
            // explicit native links are restored on leaving.
            stackedBack.mode = Navigation.Mode.Automatic;
            _page.backButton.navigation = stackedBack;
            if (_page.restoreAllButton != null)
            {
                _restoreNavigation = _page.restoreAllButton.navigation;
                Navigation stackedReset = _restoreNavigation;
                stackedReset.mode = Navigation.Mode.Automatic;
                _page.restoreAllButton.navigation = stackedReset;
            }
            if (_title != null)
            {
                _baseTitle = _title.text;
                if (_titleLocalization != null)
                {
                    _titleAutoSet = _titleLocalization.autoSet;
                    _titleEnabled = _titleLocalization.enabled;
                }
            }
        }
        else
        {
            CloseOwnedModal();
            RestoreBaseVisibility();
            // Only the active states are dropped. The canvas records stay, so groups added earlier
            // are reused by the next snapshot.
            _baseVisibility.Clear();
            _page!.backButton.navigation = _backNavigation;
            if (_page.restoreAllButton != null) _page.restoreAllButton.navigation = _restoreNavigation;
            if (_title != null)
            {
                _title.text = _baseTitle;
                if (_titleLocalization != null)
                {
                    _titleLocalization.autoSet = _titleAutoSet;
                    _titleLocalization.enabled = _titleEnabled;
                    if (_titleAutoSet) _titleLocalization.RefreshText();
                }
            }
        }
        _building = building;
        ApplyVisibility();
        // Let the native rows rebuild their displayed icons for the current scheme.
        if (notify) NotifyNativeBindings();
        // Layout is forced before and after positioning, so text sizes are current when measured
        // and the moved rects are laid out before selection changes.
        Canvas.ForceUpdateCanvases();
        UpdateGeometry();
        Canvas.ForceUpdateCanvases();
        // Selection moves only while no own modal is open and the page is active: to the first
        // visible row on entering, or to the entry button on leaving.
        if (EventSystem.current != null && !_ownsModal && _page!.gameObject.activeInHierarchy)
            EventSystem.current.SetSelectedGameObject(building && _rows.Count > 0
                ? _rows[0].Button.rebindButton.gameObject : _entry?.gameObject);
    }

    private void ApplyVisibility()
    {
        // Switching devices can briefly restore the native controls root. The build state is
        // authoritative here: reassert it after every visibility refresh until the player leaves.
        if (_building && !BuildBindings.Available)
        {
            SetBuilding(false);
            return;
        }
        // The body shows only in the building view and the entry button only outside it. Both
        // toggles show in either view while building bindings are available.
        if (_body != null) { RefreshMode(); _body.SetActive(_building); }
        if (_entry != null) _entry.gameObject.SetActive(!_building && !_failed && BuildBindings.Available);
        if (_simpleBuildToggle != null) _simpleBuildToggle.gameObject.SetActive(!_failed && BuildBindings.Available);
        if (_simpleEditToggle != null) _simpleEditToggle.gameObject.SetActive(!_failed && BuildBindings.Available);
        if (!_building) return;
        // Native content is hidden by zeroing its CanvasGroups rather than deactivating it, so
        // native objects stay active.
        foreach (NativeCanvasState state in _baseCanvas.Values)
            if (state.Group != null)
            {
                state.Group.alpha = 0f;
                state.Group.interactable = false;
                state.Group.blocksRaycasts = false;
            }
        if (_title != null)
        {
            if (_titleLocalization != null) { _titleLocalization.autoSet = false; _titleLocalization.enabled = false; }
            _title.text = BuildingTitle;
        }
        // Runs from LateUpdate as well, so key labels and warnings are refreshed every frame.
        foreach (Row row in _rows) RefreshKey(row);
    }

    /// <summary>
    /// Raises the input handler's scheme-changed event with the current scheme, so subscribed
    /// native rows redraw their bindings.
    /// </summary>
    private static void NotifyNativeBindings()
    {
        InputHandler handler = RetrievableResourceSingleton<InputHandler>.Instance;
        handler.InputSchemeChanged?.Invoke(InputHandler.GetCurrentUsedInputScheme());
    }

    /// <summary>
    /// Does nothing while any modal is open. The close callback clears ownership however the modal
    /// closes.
    /// </summary>
    private void ShowResetConfirmation()
    {
        if (Modal.IsOpen) return;
        _ownsModal = true;
        Modal.OpenModal(new DefaultHeaderModalOption(BuildingTitle, "Restore the displayed building controls to their defaults?"),
            new ModalButtonsOption(new ModalButtonsOption.Option("CANCEL"),
                new ModalButtonsOption.Option("RESTORE DEFAULTS", ResetOwnBindings)),
            () => _ownsModal = false);
    }

    /// <summary>
    /// Clears overrides only on rows visible in the current mode, so hidden-mode rows keep theirs.
    /// The result is then saved and the rows redrawn.
    /// </summary>
    private void ResetOwnBindings()
    {
        if (!_building || !BuildBindings.Available) return;
        foreach (Row row in _rows)
        {
            InputAction action = BuildBindings.GetAction(row.ActionName);
            if (action == null) continue;
            action.RemoveAllBindingOverrides();
        }
        Rebinding.SaveRebindingsToFile();
        NotifyNativeBindings();
    }

    private void CloseOwnedModal()
    {
        if (!_ownsModal) return;
        _ownsModal = false;
        if (Modal.IsOpen) Modal.CloseModal();
    }

    /// <summary>
    /// Returns true when the press was consumed. The first back closes an own modal, and the next
    /// one leaves the building view.
    /// </summary>
    private bool HandleBack()
    {
        if (!_building) return false;
        if (_ownsModal) CloseOwnedModal();
        else SetBuilding(false);
        return true;
    }

    /// <summary>
    /// The first InputIcon's text becomes the key label. All icons are disabled and their hold
    /// objects hidden so that only RefreshKey writes the label. Fallbacks are the rebind button's
    /// first text, then a centred, stretched copy of the description text.
    /// </summary>
    private static TMP_Text PrepareKeyLabel(PauseMenuRebindButton button)
    {
        // When the input display has no sprite, it enables InLineInputPrompts and
        // composes "Key M" into InputIcon.text. Reuse that exact native text child.
        TMP_Text? label = null;
        foreach (InputIcon icon in button.rebindButton.GetComponentsInChildren<InputIcon>(true))
        {
            if (label == null) label = icon.GetComponent<TMP_Text>();
            icon.enabled = false;
            if (icon.hold != null) icon.hold.SetActive(false);
        }
        DisableTextDrivers(button.rebindButton.gameObject);
        if (label == null) label = button.rebindButton.GetComponentInChildren<TMP_Text>(true);
        if (label == null)
        {
            label = UnityEngine.Object.Instantiate(button.inputDescriptionText.tmp,
                button.rebindButton.transform, false);
            DisableTextDrivers(label.gameObject);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.Center;
        }
        label.enabled = true;
        label.gameObject.SetActive(true);
        return label;
    }

    /// <summary>
    /// Stops localization, inline prompt and icon components from overwriting text under the
    /// target.
    /// </summary>
    private static void DisableTextDrivers(GameObject target)
    {
        foreach (LocalizedText localization in target.GetComponentsInChildren<LocalizedText>(true))
        { localization.autoSet = false; localization.enabled = false; }
        foreach (InLineInputPrompts prompts in target.GetComponentsInChildren<InLineInputPrompts>(true))
            prompts.enabled = false;
        foreach (InputIcon icon in target.GetComponentsInChildren<InputIcon>(true)) icon.enabled = false;
    }

    /// <summary>
    /// Turns off the scheme filter and enable-time components copied from the source, so the
    /// clone's visibility and scale are driven only by this code. Any CanvasGroup on the clone is
    /// made fully visible and interactive.
    /// </summary>
    private static void PrepareNativeClone(GameObject target)
    {
        foreach (ShowOnlyForScheme component in target.GetComponentsInChildren<ShowOnlyForScheme>(true))
            component.enabled = false;
        foreach (DIsableOnEnable component in target.GetComponentsInChildren<DIsableOnEnable>(true))
            component.enabled = false;
        foreach (ScaleOnEnable component in target.GetComponentsInChildren<ScaleOnEnable>(true))
            component.enabled = false;
        CanvasGroup? group = target.GetComponent<CanvasGroup>();
        if (group != null) { group.alpha = 1f; group.interactable = true; group.blocksRaycasts = true; }
    }

    /// <summary>
    /// Shows the keyboard binding's sprite tag and colours the name when the binding is overridden.
    /// The row warns when a conflicting visible building row, or a conflicting native row, shares
    /// its binding path.
    /// </summary>
    private void RefreshKey(Row row)
    {
        if (row.Button == null || row.Key == null) return;
        string path = InputSpriteData.GetBindingPath(row.ActionName, InputScheme.Keyboard, out bool overridden);
        InputSpriteData data = SingletonAsset<InputSpriteData>.Instance;
        row.Key.spriteAsset = data.keyboardSprites;
        row.Key.text = data.GetSpriteTagFromInputPathKeyboard(path);
        row.Button.currentBindingPath = path;
        row.Button.inputDescriptionText.tmp.text = row.DisplayName.ToUpperInvariant();
        row.Button.inputDescriptionText.tmp.color = overridden
            ? row.Button.overriddenTextColor : row.Button.defaultTextColor;
        bool conflict = false;
        if (!string.IsNullOrEmpty(path))
            foreach (Row other in _rows)
                if (!ReferenceEquals(other, row) && BuildBindings.Conflicts(row.ActionName, other.ActionName) &&
                    string.Equals(path, InputSpriteData.GetBindingPath(other.ActionName, InputScheme.Keyboard, out _),
                    StringComparison.OrdinalIgnoreCase))
                { conflict = true; break; }
        // Mix the fixed native rows into the same check, independently of row order.
        if (!conflict && !string.IsNullOrEmpty(path))
            foreach (PauseMenuRebindButton other in _nativeRows)
                if (other != null && BuildBindings.Conflicts(row.ActionName, other.inputActionName) &&
                    string.Equals(path, InputSpriteData.GetBindingPath(other.inputActionName, InputScheme.Keyboard, out _),
                    StringComparison.OrdinalIgnoreCase))
                { conflict = true; break; }
        if (row.Button.warning != null) row.Button.warning.SetActive(conflict);
    }

    /// <summary>
    /// Retries the build until it succeeds or fails, and remeasures after a page resize in the
    /// native view. It then reapplies visibility and layout every frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_body == null && !_failed) EnsureView();
        if (!_building && _body != null && ((RectTransform)_page!.transform).rect.size != _pageSize)
            CaptureGeometry();
        ApplyVisibility();
        UpdateGeometry();
    }

    /// <summary>
    /// Leaves the building view silently unless a key capture is in progress; the capture flag
    /// applies to one disable only.
    /// </summary>
    private void OnDisable()
    {
        CloseOwnedModal();
        if (_building && !_leavingForCapture) SetBuilding(false, false);
        _leavingForCapture = false;
    }
    /// <summary>
    /// Leaves the building view without notifying, then destroys only the CanvasGroups this code
    /// added. Buttons and the body are detached before Destroy, which takes effect later, so the
    /// row scan below no longer finds the clones. The page's row cache is then rebuilt from its
    /// native rows only.
    /// </summary>
    private void RemoveView()
    {
        SetBuilding(false, false);
        foreach (NativeCanvasState state in _baseCanvas.Values)
            if (state.Added && state.Group != null) UnityEngine.Object.Destroy(state.Group);
        _baseCanvas.Clear();
        if (_entry != null)
        {
            _entry.gameObject.SetActive(false);
            _entry.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_entry.gameObject);
        }
        if (_simpleBuildToggle != null)
        {
            _simpleBuildToggle.gameObject.SetActive(false);
            _simpleBuildToggle.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_simpleBuildToggle.gameObject);
        }
        if (_simpleEditToggle != null)
        {
            _simpleEditToggle.gameObject.SetActive(false);
            _simpleEditToggle.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_simpleEditToggle.gameObject);
        }
        if (_body != null)
        {
            _body.SetActive(false);
            _body.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_body);
        }
        _entry = null; _simpleBuildToggle = null; _simpleEditToggle = null; _body = null;
        _allRows.Clear(); _rows.Clear();
        _nativeRows.Clear();
        _baseElements.Clear();
        _baseVisibility.Clear();
        if (_page != null && _page.controlsMenuButtonsParent != null)
        {
            CachedRows.SetValue(_page, _page.controlsMenuButtonsParent.GetComponentsInChildren<PauseMenuRebindButton>(true));
            InitializedRows.SetValue(_page, true);
        }
    }
    private void OnDestroy()
    {
        RemoveView();
        Menus.Remove(this);
    }
    /// <summary>
    /// Iterates over a copy, because each menu's OnDestroy removes it from the list.
    /// </summary>
    internal static void Release()
    {
        foreach (NativeBuildBindingsMenu menu in Menus.ToArray())
            if (menu != null) { menu.RemoveView(); UnityEngine.Object.Destroy(menu); }
        Menus.Clear();
    }
}
