/*
 * Draws build-mode tool slots, material counts, a reticle, a placement message and a panel for the
 * aimed structure on PEAK's own HUD canvas. The slots are clones of the first native inventory
 * slot, and every label is a text copied from that slot's name text. Tick runs each frame: it
 * rebuilds everything when GUIManager.instance changes, decides visibility, refreshes slots, keys
 * and resources, and then evaluates the aimed target through UpdateTarget and RenderTarget. Two
 * render callbacks added in Create do further work: LateLayout re-runs Position before canvases
 * render, and BeforeTargetCamera queues the selection outline for the aimed piece. DestroyUi
 * removes both callbacks and resets the caches, and Dispose also frees the loaded icon textures.
 * ValidateTargetPanel is a self-test that builds the target panel under a hidden root and throws
 * on the first failed check.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using PeakFortnite.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PeakFortnite.Runtime;

// Presentation-only reuse of PEAK's GUIManager inventory slot art. Selected
// slots keep the native fill; inactive slots use the "_inactive" variants of
// the tool icons, which are PNG files loaded at runtime. When an icon is
// missing, the slot shows its text label instead.
sealed class NativeBuildHud : IDisposable
{
    /// <summary>
    /// The four piece arrays are parallel, and index i matches both _pieces[i] and
    /// (int)controller.SelectedKind in Tick.
    /// </summary>
    static readonly string[] PieceLabels = { "WALL", "FLOOR", "STAIRS", "ROOF" };
    static readonly string[] PieceIcons = { "wall", "floor", "stairs", "roof" };
    /// <summary>
    /// Each primary action is paired with the alternate action at the same index, both for
    /// BuildBindings.PairLabel in Create and for SetPairedKey in Tick.
    /// </summary>
    static readonly string[] PieceActions = { "Fortnite_Wall", "Fortnite_Floor", "Fortnite_Ramp", "Fortnite_Roof" };
    static readonly string[] PieceAlternateActions = { "Fortnite_WallAlternate", "Fortnite_FloorAlternate", "Fortnite_RampAlternate", "Fortnite_RoofAlternate" };
    /// <summary>
    /// Tint for repair quotes the player cannot fully pay, covering both partial and zero payments.
    /// </summary>
    static readonly Color InsufficientRepairColor = new Color32(0xcf, 0x25, 0x1a, 0xff);

    /// <summary>
    /// One cloned native slot together with the selected-tool label and the key cap that MakeSlot
    /// adds to it. The two key label fields remember the last pair shown, so SetPairedKey can skip
    /// work when the bindings have not changed.
    /// </summary>
    sealed class Slot
    {
        public InventoryItemUI View;
        public RectTransform Rect;
        public TextMeshProUGUI Key;
        public TextMeshProUGUI Label;
        public string Icon, InactiveIcon;
        public string PrimaryKeyLabel, AlternateKeyLabel;
    }
    readonly BuildSession _session;
    readonly BuildSelectionOutline _selectionOutline = new BuildSelectionOutline();
    GUIManager _gui;
    GameObject _root;
    RectTransform _rect;
    Slot _pickaxe, _blueprint;
    readonly Slot[] _pieces = new Slot[4];
    /// <summary>
    /// The three resource arrays are indexed by (int)BuildMaterial in UpdateResources, and
    /// CreateResourceRow fills them in the order wood, brick, metal.
    /// </summary>
    readonly TextMeshProUGUI[] _resourceCounts = new TextMeshProUGUI[3];
    readonly RawImage[] _resourceIcons = new RawImage[3];
    /// <summary>
    /// A null entry means no count has been written yet, so the first UpdateResources call always
    /// sets the text.
    /// </summary>
    readonly int?[] _resourceValues = new int?[3];
    /// <summary>
    /// Only icons that loaded successfully are cached, so a name whose file is missing or fails to
    /// decode is looked up again on the next call.
    /// </summary>
    readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>();
    TextMeshProUGUI _resources, _reticle, _reason;
    /// <summary>
    /// Reused buffer for GetWorldCorners in Position, so layout does not allocate an array on every
    /// call.
    /// </summary>
    readonly Vector3[] _slotCorners = new Vector3[4];
    /// <summary>
    /// Size of a native slot, read from items[1] in Create and applied to every cloned slot.
    /// </summary>
    Vector2 _nativeSize;
    /// <summary>
    /// Cache for the "MATERIAL PIECE" label of the selected slot. It is rebuilt only when the
    /// selected piece or material changes.
    /// </summary>
    int _selectedLabelPiece = -1;
    BuildMaterial _selectedLabelMaterial;
    string _selectedPieceLabel;
    /// <summary>
    /// _buildVisible carries Tick's build state into LateLayout. _layoutBound records whether the
    /// render callbacks are subscribed, so DestroyUi removes them only once.
    /// </summary>
    bool _buildVisible, _layoutBound;
    bool _simpleBuild;
    GameObject _targetRoot;
    RectTransform _targetHealthFill;
    TextMeshProUGUI _targetHealth, _targetConstruction, _targetEdit;
    /// <summary>
    /// The initial NaN values never compare equal to a health value, so the first RenderHealth call
    /// writes the text.
    /// </summary>
    float _lastTargetHealth = float.NaN, _lastTargetMaxHealth = float.NaN;
    /// <summary>
    /// -1 cannot come out of the floored progress, so it forces the next progress text to be
    /// written.
    /// </summary>
    int _lastTargetPercent = -1;
    /// <summary>
    /// None queues no outline. Allowed and Locked choose the bool that BeforeTargetCamera passes to
    /// the outline queue.
    /// </summary>
    enum TargetHighlight { None, Allowed, Locked }
    TargetHighlight _targetHighlight;
    string _targetEditKey;
    /// <summary>
    /// Id of the aimed piece, used as the key into _session.Visuals. It is 0 when nothing is aimed
    /// and for vegetation.
    /// </summary>
    int _targetId;
    string _healthText;
    (BuildMaterial material, int amount, bool partial, string action)? _lastRepairQuote;
    bool _lastTargetRepairing;

    public NativeBuildHud(BuildSession session) { _session = session; }

    /// <summary>
    /// Returns named loading stages for the caller to run one at a time. Because this is an
    /// iterator, nothing loads until the sequence is enumerated. Each piece stage loads both the
    /// active and the "_inactive" icon into the cache.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<(string Stage, Action Run)> PrepareBuildingIcons()
    {
        foreach (var icon in PieceIcons)
            yield return ("builder HUD " + icon + " icons", () => { Icon(icon); Icon(icon + "_inactive"); });
        yield return ("building selection outline", BuildSelectionOutline.PrepareAssets);
    }

    /// <summary>
    /// Exposes the aimed id plus the status and Edit texts. A text counts only while both the panel
    /// and its own label are active; otherwise it reads as an empty string.
    /// </summary>
    internal (int Target, string Status, string Edit) TargetState =>
        (_targetId, VisibleTargetText(_targetConstruction), VisibleTargetText(_targetEdit));

    string VisibleTargetText(TMPro.TextMeshProUGUI label)
    {
        return _targetRoot != null && _targetRoot.activeSelf && label != null && label.gameObject.activeSelf ? label.text : "";
    }

    /// <summary>
    /// Per-frame driver. Target rendering happens before the slot and resource updates, and the
    /// method returns early whenever the HUD is hidden.
    /// </summary>
    public void Tick(BuilderController controller)
    {
        var gui = GUIManager.instance;
        // Rebuilds when the GUI instance changes or when the root was destroyed externally, which
        // Unity's null comparison reports as null.
        if (gui != _gui || (_gui != null && _root == null)) { DestroyUi(); _gui = gui; }
        // At least two native slots are required because Create and Position read items[1] to get
        // slot size and spacing.
        if (gui == null || gui.items == null || gui.items.Length < 2 || gui.items[0] == null || gui.hudCanvas == null)
        {
            if (_root != null) _root.SetActive(false);
            HideTarget();
            return;
        }
        if (_root == null) Create(gui.items[0]);
        // The HUD shows only for the local, observed, ready character, outside loading, and while
        // the native HUD canvas is enabled, active and has alpha above .01.
        bool visible = Character.localCharacter != null && Character.observedCharacter == Character.localCharacter &&
            !LoadingScreenHandler.loading && BuilderController.PlayerReady() && gui.hudCanvas.enabled &&
            gui.hudCanvas.gameObject.activeInHierarchy &&
            (gui.hudCanvasGroup == null || gui.hudCanvasGroup.alpha > .01f);
        _root.SetActive(visible);
        if (!visible) { HideTarget(); return; }
        UpdateTarget(controller);

        // Stored so LateLayout can repeat Position with the same build state later in the frame.
        _buildVisible = controller.Active;
        _simpleBuild = BuildBindings.SimpleBuildEnabled;
        Position(_buildVisible);
        SetSlot(_pickaxe, "PICKAXE", controller.PickaxeEquipped, true);
        SetPairedKey(_pickaxe, "Fortnite_Pickaxe", "Fortnite_PickaxeAlternate");
        SetSlot(_blueprint, "BLUEPRINT", controller.Active, true);
        SetKey(_blueprint, BuildBindings.Label("Fortnite_ToggleBuild"));
        for (int i = 0; i < 4; i++)
        {
            bool selected = controller.Active && (int)controller.SelectedKind == i;
            // Rebuilding the label only on change avoids building a new string every frame. For
            // example, a selected index 1 with a wood material becomes "WOOD FLOOR".
            if (selected && (_selectedLabelPiece != i || _selectedLabelMaterial != controller.SelectedMaterial))
            {
                _selectedLabelPiece = i;
                _selectedLabelMaterial = controller.SelectedMaterial;
                _selectedPieceLabel = _selectedLabelMaterial.ToString().ToUpperInvariant() + " " + PieceLabels[i];
            }
            // In simple build mode, only the wall (index 0) and the current traversal kind stay
            // visible.
            bool pieceVisible = controller.Active && (!_simpleBuild || i == 0 || i == (int)controller.SimpleTraversalKind);
            SetSlot(_pieces[i], selected ? _selectedPieceLabel : PieceLabels[i], selected, pieceVisible);
            // Clearing the paired labels makes the cache differ, so when simple mode turns off,
            // SetPairedKey writes the pair again.
            if (_simpleBuild)
            {
                _pieces[i].PrimaryKeyLabel = null;
                _pieces[i].AlternateKeyLabel = null;
                SetKey(_pieces[i], BuildBindings.Label(i == 0 ? "Fortnite_SimpleWall" : "Fortnite_SimpleTraversal"));
            }
            else SetPairedKey(_pieces[i], PieceActions[i], PieceAlternateActions[i]);
        }
        _resources.gameObject.SetActive(controller.OwnsInput);
        // Counts are shown only while the controller owns input and the world has an inventory for
        // the local actor; otherwise the row text is cleared.
        if (controller.OwnsInput && _session.World.Inventories.TryGetValue(_session.Network.LocalActor, out var inventory))
            UpdateResources(inventory, controller.SelectedMaterial);
        else _resources.text = "";
        _reticle.gameObject.SetActive(controller.OwnsInput);
        _reticle.text = controller.ContactMarked ? "×" : "+";
        // While editing, the message shows only for a non-empty edit status. Otherwise it shows
        // whenever the current placement is invalid.
        _reason.gameObject.SetActive(controller.Active && (controller.Editing ? !string.IsNullOrEmpty(controller.EditStatus) : !controller.PlacementValid));
        _reason.text = controller.Editing ? controller.EditStatus : (controller.PlacementReason ?? "");
    }

    /// <summary>
    /// Expects _gui to be set already, as Tick does before calling this. The order of steps
    /// matters: _nativeSize must exist before MakeSlot, and _resources must exist before
    /// CreateResourceRow parents its labels to it.
    /// </summary>
    void Create(InventoryItemUI template)
    {
        _root = new GameObject("Fortnite tools - native PEAK HUD", typeof(RectTransform));
        _rect = _root.GetComponent<RectTransform>();
        _rect.SetParent(_gui.hudCanvas.transform, false);
        _rect.anchorMin = Vector2.zero; _rect.anchorMax = Vector2.one;
        _rect.offsetMin = _rect.offsetMax = Vector2.zero;
        // Both callbacks are removed in DestroyUi, guarded by _layoutBound.
        Canvas.willRenderCanvases += LateLayout;
        _layoutBound = true;
        RenderPipelineManager.beginCameraRendering += BeforeTargetCamera;
        // The overlay neither blocks raycasts nor accepts interaction, so it cannot take input
        // away from the native HUD.
        var group = _root.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false; group.interactable = false;
        _nativeSize = _gui.items[1].rectTransform.rect.size;
        _pickaxe = MakeSlot(template, BuildBindings.PairLabel("Fortnite_Pickaxe", "Fortnite_PickaxeAlternate"), "pickaxe");
        _blueprint = MakeSlot(template, BuildBindings.Label("Fortnite_ToggleBuild"), "blueprint");
        for (int i = 0; i < 4; i++) _pieces[i] = MakeSlot(template, BuildBindings.PairLabel(PieceActions[i], PieceAlternateActions[i]), PieceIcons[i]);
        _resources = MakeText(template.nameText, "Materials", 18f, TextAlignmentOptions.Right);
        _resources.rectTransform.pivot = new Vector2(1, 0);
        // The text is pivoted at its bottom-right corner. Position later moves its world position,
        // while the size stays six slot widths wide.
        _resources.rectTransform.sizeDelta = new Vector2(_nativeSize.x * 6f, 35f);
        CreateResourceRow(template);
        _reticle = MakeText(template.nameText, "Tool reticle", 22f, TextAlignmentOptions.Center);
        _reticle.rectTransform.anchorMax = _reticle.rectTransform.anchorMin = new Vector2(.5f,.5f);
        _reticle.rectTransform.anchoredPosition = Vector2.zero;
        _reticle.rectTransform.sizeDelta = new Vector2(40f, 40f);
        _reason = MakeText(template.nameText, "Placement result", 18f, TextAlignmentOptions.Center);
        _reason.rectTransform.anchorMax = _reason.rectTransform.anchorMin = new Vector2(.5f,.5f);
        _reason.rectTransform.anchoredPosition = new Vector2(0f, -48f);
        _reason.rectTransform.sizeDelta = new Vector2(450f, 50f);
        CreateTargetPanel(template);
    }

    /// <summary>
    /// Builds the aimed-target panel from the native stamina bar's sprites, falling back to the
    /// inventory slot images. If no usable backing or fill sprite exists it returns without a
    /// panel, leaving _targetRoot null so UpdateTarget tries again.
    /// </summary>
    void CreateTargetPanel(InventoryItemUI template)
    {
        var bar = _gui.bar;
        // Each Usable call yields null for an image without a sprite, so ?? moves on to the next
        // candidate.
        var outer = Usable(bar != null ? bar.backing : null) ?? Usable(template.fill);
        var fill = Usable(bar != null && bar.staminaBar != null ? bar.staminaBar.GetComponent<Image>() : null) ??
            Usable(template.fuelBarFill) ?? Usable(template.fill);
        var outline = Usable(bar != null && bar.staminaBarOutline != null ? bar.staminaBarOutline.GetComponent<Image>() : null) ?? Usable(template.outline);
        // The outline is optional, but the panel cannot be built without both a backing and a
        // fill.
        if (outer == null || fill == null) return;

        _targetRoot = new GameObject("Target structure health", typeof(RectTransform));
        var root = _targetRoot.GetComponent<RectTransform>();
        root.SetParent(_rect, false);
        root.anchorMin = root.anchorMax = new Vector2(.5f, .5f);
        root.anchoredPosition = new Vector2(0f, -120f);
        root.sizeDelta = new Vector2(224f, 78f);

        _targetHealth = MakeText(template.nameText, "Target HP", 18f, TextAlignmentOptions.Center, root);
        SetTargetRect(_targetHealth.rectTransform, new Vector2(.5f,1f), new Vector2(0f, -10f), new Vector2(224f, 24f));

        var barObject = new GameObject("Native target health bar", typeof(RectTransform), typeof(Image));
        var barRect = barObject.GetComponent<RectTransform>();
        barRect.SetParent(root, false);
        SetTargetRect(barRect, new Vector2(.5f,1f), new Vector2(0f,-30f), new Vector2(208f,12f));
        CopyTargetImage(outer, barObject.GetComponent<Image>());

        var fillObject = new GameObject("Native target HP fill", typeof(RectTransform), typeof(Image));
        _targetHealthFill = fillObject.GetComponent<RectTransform>();
        _targetHealthFill.SetParent(barRect, false);
        // The fill stretches over the whole bar. RenderHealth then narrows anchorMax.x to the
        // health fraction.
        _targetHealthFill.anchorMin = Vector2.zero; _targetHealthFill.anchorMax = Vector2.one;
        _targetHealthFill.offsetMin = _targetHealthFill.offsetMax = Vector2.zero;
        CopyTargetImage(fill, fillObject.GetComponent<Image>());
        if (outline != null)
        {
            var outlineObject = new GameObject("Native target bar outline", typeof(RectTransform), typeof(Image));
            var outlineRect = outlineObject.GetComponent<RectTransform>();
            outlineRect.SetParent(barRect, false);
            outlineRect.anchorMin = Vector2.zero; outlineRect.anchorMax = Vector2.one;
            // The outline extends 2 units beyond the bar on every side.
            outlineRect.offsetMin = new Vector2(-2f, -2f); outlineRect.offsetMax = new Vector2(2f, 2f);
            CopyTargetImage(outline, outlineObject.GetComponent<Image>());
        }

        _targetConstruction = MakeText(template.nameText, "Target construction", 14f, TextAlignmentOptions.Center, root);
        SetTargetRect(_targetConstruction.rectTransform, new Vector2(.5f,1f), new Vector2(0f,-48f), new Vector2(224f,18f));
        // The Edit label is given its rectangle later, in RenderTarget, because its row depends on
        // whether the status row is visible.
        _targetEdit = MakeText(template.nameText, "Target edit action", 14f, TextAlignmentOptions.Center, root);
        _targetRoot.SetActive(false);
    }

    /// <summary>
    /// An image without a sprite is treated as absent, so copying from it cannot produce an empty
    /// graphic.
    /// </summary>
    static Image Usable(Image image) => image != null && image.sprite != null ? image : null;
    static void SetTargetRect(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
    /// <summary>
    /// Copies the native look and makes the copy ignore raycasts. A Tiled type is turned into
    /// Simple so the sprite stretches across the resized bar.
    /// </summary>
    static void CopyTargetImage(Image source, Image target)
    {
        CopyImage(source, target);
        target.raycastTarget = false;
        if (target.type == Image.Type.Tiled) target.type = Image.Type.Simple;
    }

    /// <summary>
    /// Chooses what the panel shows. With the pickaxe, a tree's health comes first. In build mode
    /// without editing, the piece hit physically is used. Otherwise, the logical contact piece is
    /// used. Every path that finds nothing hides the panel.
    /// </summary>
    void UpdateTarget(BuilderController controller)
    {
        if (!controller.OwnsInput || !_session.Initialized || MainCamera.instance == null || !Application.isFocused ||
            _gui.windowShowingCursor) { HideTarget(); return; }
        // Creating the panel is retried here each frame while earlier attempts found no usable
        // sprites.
        if (_targetRoot == null) CreateTargetPanel(_gui.items[0]);
        if (_targetRoot == null) return;
        // Tree health is shown against a fixed maximum of 300, with id 0 and no status, edit row
        // or outline.
        if (controller.PickaxeEquipped && controller.TryGetTreeHealth(out int vegetationHealth))
        {
            RenderHealth(0, vegetationHealth, 300f);
            _targetHighlight = TargetHighlight.None;
            _targetConstruction.gameObject.SetActive(false);
            _targetEdit.gameObject.SetActive(false);
            _targetRoot.SetActive(true);
            return;
        }
        var character = Character.localCharacter;
        var camera = MainCamera.instance.transform;
        var ray = new Ray(camera.position, camera.forward);
        int actor = _session.Network.LocalActor;
        if (controller.Active && !controller.Editing)
        {
            // When the physical hit is not a known piece, the only remaining case is a floor edit
            // through the blueprint. That case needs no logical piece to be hit and the edit to be
            // in reach.
            if (!_session.World.Pieces.TryGetValue(controller.PhysicalTargetId(out var hit), out var target))
            {
                if (controller.TryBlueprintFloorEdit(ray, hit, out var existing, out var edit) &&
                    !BuildAimQuery.Logical(_session, ray, character, out var _, out _, hit) &&
                    BuildAimQuery.CanEdit(existing.Spec, existing.Id, _session.Origin, _session.Reach, character, edit))
                    RenderTarget(existing, _session.World.Now, canEdit: true);
                else HideTarget();
                return;
            }
            // Only finished pieces get a repair offer, given as (amount, paid). A piece under
            // construction gets (0, 0).
            var repairOffer = !target.IsConstructing ? _session.World.RepairOffer(actor, target.Id) : (0, 0);
            // An offer is removed when the hit point on the piece is out of reach.
            if (repairOffer.Item1 > 0 && !BuildAimQuery.CanReachSolidPiece(character, target.Id, _session.Reach, hit.point)) repairOffer = (0, 0);
            bool editAllowed = _session.World.CanEdit(actor, target.Id, out _);
            bool logicalEdit = BuildAimQuery.Logical(_session, ray, character, out var logical, out var editPoint, hit) &&
                logical.Id == target.Id && BuildAimQuery.CanEdit(logical.Spec, logical.Id, _session.Origin,
                    _session.Reach, character, editPoint);
            // Edit is offered only when the actor is allowed and the logical aim confirms an
            // editable point. The piece is marked locked when editing is not allowed, and it is
            // highlighted whenever the logical edit point was found.
            RenderTarget(target, _session.World.Now, repairOffer, editAllowed && logicalEdit,
                !editAllowed, logicalEdit);
            return;
        }
        // This path covers build mode while editing and normal play: the target is the piece under
        // the logical aim, and only while it can be edited from here.
        if (!BuildAimQuery.Logical(_session, ray, character, out var contactPiece, out var point) || !BuildAimQuery.CanEdit(contactPiece.Spec, contactPiece.Id, _session.Origin, _session.Reach, character, point))
        {
            HideTarget();
            return;
        }
        bool contactEditAllowed = _session.World.CanEdit(actor, contactPiece.Id, out _);
        RenderTarget(contactPiece, _session.World.Now,
            canEdit: !controller.Editing && contactEditAllowed, editLocked: !contactEditAllowed,
            showHighlight: !controller.Editing);
    }

    /// <summary>
    /// Fills the panel for one piece. It rejects invalid numbers, updates health and the highlight,
    /// chooses the status row (progress, repair quote or none), and places the Edit row. Text is
    /// rewritten only when its inputs change.
    /// </summary>
    void RenderTarget(BuildPiece piece, double now, (int amount, int paid) repairOffer = default,
        bool canEdit = false, bool editLocked = false, bool showHighlight = false)
    {
        // Non-finite values, negative health or a maximum of zero or less hide the panel, so
        // RenderHealth never divides by zero here.
        if (_targetRoot == null || piece == null || !Finite(piece.Health) || !Finite(piece.MaxHealth) ||
            piece.Health < 0f || piece.MaxHealth <= 0f || !Finite(piece.ConstructionProgress))
        {
            HideTarget();
            return;
        }
        RenderHealth(piece.Id, piece.Health, piece.MaxHealth);
        _targetHighlight = showHighlight ? editLocked ? TargetHighlight.Locked : TargetHighlight.Allowed : TargetHighlight.None;
        bool repairing = piece.IsRepairing;
        // A piece being repaired uses the same progress row as one under construction.
        bool constructing = piece.IsConstructing || repairing;
        bool actionVisible = constructing || repairOffer.amount > 0;
        if (_targetConstruction.gameObject.activeSelf != actionVisible)
            _targetConstruction.gameObject.SetActive(actionVisible);
        if (constructing)
        {
            if (_targetConstruction.color != _targetHealth.color) _targetConstruction.color = _targetHealth.color;
            // The progress is floored to a whole percent. For example, 0.25 gives "25" and 0.999
            // gives "99". Construction progress is clamped to 0..1 first.
            int percent = Mathf.FloorToInt((repairing ? (float)piece.RepairProgress(now) : Mathf.Clamp01(piece.ConstructionProgress)) * 100f);
            if (percent != _lastTargetPercent || repairing != _lastTargetRepairing)
            {
                _targetConstruction.text = (repairing ? "REPAIRING " : "BUILDING ") + percent.ToString(CultureInfo.InvariantCulture) + "%";
                // Clearing the quote cache makes an identical quote shown after this progress
                // write its text again.
                _lastRepairQuote = null;
                _lastTargetPercent = percent;
                _lastTargetRepairing = repairing;
            }
        }
        else if (repairOffer.amount > 0)
        {
            // The repair is partial when paid is less than amount. For example, (3, 1) gives
            // "Partial repair (1 wood)" and (3, 0) gives "Need wood to repair".
            bool partial = repairOffer.paid < repairOffer.amount;
            var quoteColor = partial ? InsufficientRepairColor : Color.white;
            if (_targetConstruction.color != quoteColor) _targetConstruction.color = quoteColor;
            // Repair states depend on live inventory. Reuse the text only
            // for the identical material, price, state, and visible key.
            var material = piece.Spec.Material;
            // No key is shown when nothing can be paid.
            string key = repairOffer.paid == 0 ? null :
                BuildBindings.Label("Fortnite_Repair");
            var repairQuote = (material, repairOffer.paid, partial, key);
            if (_lastRepairQuote != repairQuote)
            {
                // Any material other than Brick or Wood is shown as "metal".
                string materialName = material == BuildMaterial.Brick ? "brick" : material == BuildMaterial.Wood ? "wood" : "metal";
                string mode = partial ? "Partial repair" : "Repair";
                _targetConstruction.text = repairOffer.paid == 0
                    ? "Need " + materialName + " to repair"
                    : $"{key}  {mode} ({repairOffer.paid} {materialName})";
                _lastRepairQuote = repairQuote;
            }
            // Resetting the percent forces the progress text to be rewritten if progress starts
            // again.
            _lastTargetPercent = -1;
        }
        if (_targetEdit.gameObject.activeSelf != canEdit) _targetEdit.gameObject.SetActive(canEdit);
        if (canEdit)
        {
            string key = BuildBindings.Label("Fortnite_Edit");
            if (key != _targetEditKey) _targetEdit.text = (_targetEditKey = key) + "  Edit";
            // When the status row is visible, Edit sits one row lower at -68; otherwise it takes
            // the first row at -48.
            var position = new Vector2(0f, actionVisible ? -68f : -48f);
            if (_targetEdit.rectTransform.anchoredPosition != position)
                SetTargetRect(_targetEdit.rectTransform, new Vector2(.5f,1f), position,
                    new Vector2(224f, 18f));
        }
        if (!_targetRoot.activeSelf) _targetRoot.SetActive(true);
    }

    /// <summary>
    /// Shows health as a fill fraction and as text. For example, 75 of 150 gives a fraction of .5
    /// and "75 / 150 HP", and 37.24 gives "37.2" because of the "0.#" format. Callers must pass a
    /// maxHealth above zero.
    /// </summary>
    void RenderHealth(int id, float health, float maxHealth)
    {
        float fraction = Mathf.Clamp01(health / maxHealth);
        // The small tolerance avoids rewriting the anchor for differences too small to matter.
        if (Mathf.Abs(_targetHealthFill.anchorMax.x - fraction) > .00001f)
            _targetHealthFill.anchorMax = new Vector2(fraction, 1f);
        // The text is rebuilt only when the id or either value changes, and assigned only if the
        // resulting string differs, so unchanged health keeps the same cached string.
        if (_targetId != id || health != _lastTargetHealth || maxHealth != _lastTargetMaxHealth)
        {
            string text = health.ToString("0.#", CultureInfo.InvariantCulture) + " / " + maxHealth.ToString("0.#", CultureInfo.InvariantCulture) + " HP";
            if (text != _healthText) _targetHealth.text = _healthText = text;
            _lastTargetHealth = health;
            _lastTargetMaxHealth = maxHealth;
        }
        _targetId = id;
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Clears the id and highlight so no outline is queued, but keeps the text caches for the next
    /// render.
    /// </summary>
    void HideTarget()
    {
        _targetId = 0;
        _targetHighlight = TargetHighlight.None;
        if (_targetRoot != null && _targetRoot.activeSelf) _targetRoot.SetActive(false);
    }

    /// <summary>
    /// Runs for every camera the render pipeline draws, but queues an outline only for the main
    /// camera. It also requires a highlight, an active panel and an enabled visual for _targetId
    /// that has both a MeshRenderer and a mesh.
    /// </summary>
    void BeforeTargetCamera(ScriptableRenderContext _, Camera camera)
    {
        if (MainCamera.instance == null || camera.transform != MainCamera.instance.transform ||
            _targetHighlight == TargetHighlight.None || _targetRoot == null || !_targetRoot.activeInHierarchy ||
            !_session.Visuals.TryGetValue(_targetId, out var instance) || instance == null ||
            !instance.TryGetComponent<MeshRenderer>(out var renderer) || !renderer.enabled ||
            renderer.forceRenderingOff || !instance.TryGetComponent<MeshFilter>(out var filter) ||
            filter.sharedMesh == null) return;
        // The outline covers every submesh, and its locked or allowed style comes from the
        // highlight.
        _selectionOutline.Enqueue(camera, renderer, filter.sharedMesh.subMeshCount, _targetHighlight == TargetHighlight.Locked);
    }

    /// <summary>
    /// Self-test for the target panel. It builds the panel under an inactive root, renders a
    /// fixture piece through each state and checks texts, colors, rows and the highlight. It then
    /// confirms that the native HUD references, the stamina bar and the serialized world are
    /// unchanged. It throws on the first failure and otherwise returns a message with the count of
    /// checks run.
    /// </summary>
    internal static string ValidateTargetPanel(BuildSession session)
    {
        var gui = GUIManager.instance;
        if (gui == null || gui.items == null || gui.items.Length == 0 || gui.items[0]?.nameText == null ||
            gui.hudCanvas == null || gui.bar == null)
            throw new InvalidOperationException("Native PEAK HUD and stamina bar required");
        // Every call to Check increments the count, and a failed check throws with its label.
        int checks = 0;
        void Check(bool value, string label)
        {
            checks++;
            if (!value) throw new InvalidOperationException("Native target HUD: " + label);
        }
        // The serialized world taken now is compared again at the end, to show the test changed no
        // world or resource state.
        string before = BuildSerializer.Serialize(session.World.Snapshot());
        var items = gui.items;
        var template = items[0];
        var oldSlotFill = template.fill;
        var oldSlotOutline = template.outline;
        var barSize = gui.bar.staminaBar != null ? gui.bar.staminaBar.sizeDelta : Vector2.zero;
        var oldBarColor = gui.bar.backing != null ? gui.bar.backing.color : Color.clear;
        // Leaving the using block disposes the HUD, which destroys its root and all fixture
        // objects.
        using (var hud = new NativeBuildHud(session))
        {
            hud._gui = gui;
            // The inactive root keeps every fixture object out of view while the test runs.
            hud._root = new GameObject("Inactive target HUD validation", typeof(RectTransform));
            hud._root.SetActive(false);
            hud._rect = hud._root.GetComponent<RectTransform>();
            hud._rect.SetParent(gui.hudCanvas.transform, false);
            hud.CreateTargetPanel(template);
            Check(hud._targetRoot != null, "native sprite sources available");
            Check(hud._targetHealth.font == template.nameText.font &&
                hud._targetHealth.fontSharedMaterial == template.nameText.fontSharedMaterial,
                "actual PEAK font/material reused");
            var sources = new[]
            {
                Usable(gui.bar.backing),
                Usable(gui.bar.staminaBar != null ? gui.bar.staminaBar.GetComponent<Image>() : null),
                Usable(gui.bar.staminaBarOutline != null ? gui.bar.staminaBarOutline.GetComponent<Image>() : null),
                Usable(template.fuelBarFill), Usable(oldSlotFill), Usable(oldSlotOutline)
            };
            foreach (var image in hud._targetRoot.GetComponentsInChildren<Image>(true))
            {
                Check(image.sprite != null && Array.Exists(sources, s => s != null && s.sprite == image.sprite),
                    "actual native bar/inventory sprite reused");
            }
            foreach (var graphic in hud._targetRoot.GetComponentsInChildren<Graphic>(true))
                Check(!graphic.raycastTarget, "target graphics cannot capture input");
            // The owner is deliberately a different actor, to show that health comes from the
            // piece itself and not from the local player's ownership.
            var piece = new BuildPiece
            {
                Id = 900001,
                OwnerId = session.Network.LocalActor + 1,
                Spec = new PieceSpec(default, PieceKind.Wall, 0, BuildMaterial.Wood),
                Health = 75f, MaxHealth = 150f,
                ConstructionDuration = 4f,
                ConstructionProgress = 0.25f
            };
            hud.RenderTarget(piece, 1.0, canEdit: false, editLocked: true, showHighlight: true);
            Check(hud._targetRoot.activeSelf && !hud._targetRoot.activeInHierarchy,
                "fixture remains hidden under inactive parent");
            // 75 / 150 gives the text "75 / 150 HP" and a fill anchor of exactly .5.
            Check(hud._targetHealth.text == "75 / 150 HP" &&
                hud._targetHealthFill.anchorMax.x == .5f,
                "HP/max from authoritative piece, also for another owner");
            // Progress 0.25 must show "BUILDING 25%", independent of the 50% health.
            Check(hud._targetConstruction.gameObject.activeSelf &&
                hud._targetConstruction.text == "BUILDING 25%",
                "construction percentage is independent of HP percentage");
            Check(hud._targetHighlight == NativeBuildHud.TargetHighlight.Locked &&
                hud.TargetState.Edit == "",
                "a locked target uses the red selection cue and hides Edit");
            Check(hud._targetRoot.GetComponentsInChildren<TextMeshProUGUI>(true).Length == 3,
                "the target panel contains only health, status and contextual Edit text");
            // The same string reference shows that RenderHealth did not build new text for
            // unchanged values.
            string cachedHealthText = hud._healthText;
            hud.RenderTarget(piece, 1.0);
            Check(ReferenceEquals(cachedHealthText, hud._healthText),
                "unchanged health reuses cached text");
            // With progress at 1, the test expects the status row to be hidden, and the health
            // text to show one decimal place.
            piece.Health = 37.24f;
            piece.ConstructionProgress = 1f;
            hud.RenderTarget(piece, 1.0);
            Check(hud._targetHealth.text == "37.2 / 150 HP" &&
                !hud._targetConstruction.gameObject.activeSelf,
                "idle damaged piece has no repair progress");
            hud.RenderTarget(piece, 1.0, repairOffer: (3, 3), canEdit: true);
            Check(hud._targetConstruction.gameObject.activeSelf &&
                hud._targetConstruction.text.EndsWith("Repair (3 wood)", StringComparison.Ordinal),
                "Repair prompt shows the price and the correct material");
            Check(hud._targetConstruction.color == Color.white,
                "affordable repair uses the white source quote tint");
            Check(hud.TargetState.Edit == BuildBindings.Label("Fortnite_Edit") + "  Edit",
                "Edit prompt shows the current action binding");
            var editRect = hud._targetEdit.rectTransform;
            var repairRect = hud._targetConstruction.rectTransform;
            // The Edit row's top (-68 + 9) must lie at or below the status row's bottom (-48 - 9),
            // using the default center pivot.
            Check(editRect.anchoredPosition.y + editRect.sizeDelta.y / 2f <=
                repairRect.anchoredPosition.y - repairRect.sizeDelta.y / 2f,
                "Edit and Repair occupy separate rows in the native canvas");
            hud.RenderTarget(piece, 1.0, canEdit: true);
            // Without a status row, Edit moves up to the status row's position at -48.
            Check(hud.TargetState.Status == "" && editRect.anchoredPosition == repairRect.anchoredPosition,
                "Edit uses the first action row when shown by itself");
            hud.RenderTarget(piece, 1.0, repairOffer: (3, 1));
            Check(hud._targetConstruction.text.EndsWith("Partial repair (1 wood)", StringComparison.Ordinal),
                "Partial repair prompt shows the amount that can be spent");
            Check(hud._targetConstruction.color == InsufficientRepairColor,
                "partial repair uses the insufficient-material source quote tint");
            hud.RenderTarget(piece, 1.0, repairOffer: (3, 0));
            Check(hud._targetConstruction.text == "Need wood to repair" &&
                hud._targetConstruction.color == InsufficientRepairColor,
                "unaffordable repair uses the insufficient-material tint and hides the action key");
            // With a repair duration of 4 at time 1.0, the test expects "REPAIRING 25%" in the
            // health text color.
            piece.RepairDuration = 4.0;
            hud.RenderTarget(piece, 1.0);
            Check(hud._targetConstruction.gameObject.activeSelf &&
                hud._targetConstruction.text == "REPAIRING 25%" &&
                hud._targetConstruction.color == hud._targetHealth.color,
                "repair progress updates at the same percentage and restores the native status tint");
            piece.RepairDuration = 0.0;
            hud.RenderTarget(piece, 1.0);
            Check(!hud._targetConstruction.gameObject.activeSelf,
                "completed repair hides the progress label");
            // This passes only because the progress write cleared _lastRepairQuote; otherwise the
            // identical quote would keep the progress text.
            hud.RenderTarget(piece, 1.0, repairOffer: (3, 0));
            Check(hud._targetConstruction.text == "Need wood to repair",
                "progress cannot keep a stale repair label on the next identical quote");
            hud.HideTarget();
            Check(!hud._targetRoot.activeSelf && hud._targetId == 0 &&
                hud._targetHighlight == NativeBuildHud.TargetHighlight.None,
                "losing the target clears the panel and selection cue immediately");
            // NaN health and a zero maximum must each hide the panel.
            piece.Health = float.NaN;
            hud.RenderTarget(piece, 1.0);
            Check(!hud._targetRoot.activeSelf, "nonfinite state is not displayed");
            piece.Health = 1f;
            piece.MaxHealth = 0f;
            hud.RenderTarget(piece, 1.0);
            Check(!hud._targetRoot.activeSelf, "invalid maximum is not displayed");
        }
        Check(gui.items == items && gui.items[0].fill == oldSlotFill && gui.items[0].outline == oldSlotOutline,
            "native inventory references untouched");
        Check((gui.bar.staminaBar == null || gui.bar.staminaBar.sizeDelta == barSize) &&
            (gui.bar.backing == null || gui.bar.backing.color == oldBarColor),
            "native stamina geometry/color untouched");
        Check(BuildSerializer.Serialize(session.World.Snapshot()) == before, "world/resources untouched");
        return "PASS native target HUD: " + checks +
            " checks; PEAK art/font, HP/construction mapping, contextual prompts, selection state, noninteractive cached display and native state preserved";
    }

    /// <summary>
    /// Places three count labels along the right edge of the materials text. x = (i - 2) * 110
    /// gives -220, -110 and 0, and each icon sits 73 units to the left of its count.
    /// </summary>
    void CreateResourceRow(InventoryItemUI template)
    {
        string[] names = { "wood", "brick", "metal" };
        for (int i = 0; i < 3; i++)
        {
            float x = (i - 2) * 110f;
            var label = MakeText(template.nameText, names[i] + " amount", 23f, TextAlignmentOptions.Right, _resources.transform);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(1f, .5f);
            label.rectTransform.pivot = new Vector2(1f, .5f);
            label.rectTransform.anchoredPosition = new Vector2(x, 0f);
            label.rectTransform.sizeDelta = new Vector2(52f, 35f);
            _resourceCounts[i] = label;
            _resourceValues[i] = null;

            var object_ = new GameObject(names[i] + " source icon",
                typeof(RectTransform), typeof(RawImage));
            object_.transform.SetParent(_resources.transform, false);
            var rect = object_.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, .5f);
            rect.anchoredPosition = new Vector2(x - 73f, 0f);
            rect.sizeDelta = new Vector2(30f, 30f);
            var image = object_.GetComponent<RawImage>();
            image.texture = Icon(names[i]);
            image.raycastTarget = false;
            _resourceIcons[i] = image;
        }
        _resources.text = "";
    }

    /// <summary>
    /// Reads each material by casting the index to BuildMaterial. A count's text is rewritten only
    /// when its value changes, while the tints are set every call: white for the selected material
    /// and a dimmer color for the others.
    /// </summary>
    void UpdateResources(ResourceInventory inventory, BuildMaterial selected)
    {
        for (int i = 0; i < 3; i++)
        {
            int value = inventory.Get((BuildMaterial)i);
            if (_resourceValues[i] != value)
            {
                _resourceValues[i] = value;
                _resourceCounts[i].text = value.ToString();
            }
            _resourceCounts[i].color = i == (int)selected ? Color.white : new Color(.92f,.92f,.85f,.82f);
            _resourceIcons[i].color = _resourceCounts[i].color;
        }
    }

    /// <summary>
    /// Clones the native slot under the overlay and disables every behaviour except graphics, along
    /// with its animators, so the copy does not run the slot's own scripts. It hides the clone's
    /// fuel bar, backpack marker, texts, selected marker and icon. It then adds a selected-tool
    /// label above the slot and a key cap below it.
    /// </summary>
    Slot MakeSlot(InventoryItemUI template, string keyLabel, string icon)
    {
        var node = UnityEngine.Object.Instantiate(template.gameObject, _rect, false);
        node.name = "Native tool slot " + keyLabel;
        var view = node.GetComponent<InventoryItemUI>();
        foreach (var behaviour in node.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(behaviour is Graphic)) behaviour.enabled = false;
        foreach (var animator in node.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        if (view.fuelBar != null) view.fuelBar.SetActive(false);
        if (view.backpackFilledSlotsObject != null) view.backpackFilledSlotsObject.SetActive(false);
        // Every text copied from the native slot is hidden before the new label and key texts are
        // added.
        foreach (var number in node.GetComponentsInChildren<TextMeshProUGUI>(true)) number.gameObject.SetActive(false);
        if (view.selectedSlotIcon != null) view.selectedSlotIcon.gameObject.SetActive(false);
        view.icon.enabled = false;

        var rectTransform = node.GetComponent<RectTransform>();
        // The anchors are collapsed to a single point because Place sets the world position
        // directly.
        rectTransform.anchorMin = rectTransform.anchorMax = Vector2.zero;
        rectTransform.sizeDelta = _nativeSize;
        rectTransform.localScale = Vector3.one;

        var label = MakeText(template.nameText, "Selected tool", template.nameText.fontSize, TextAlignmentOptions.Center,
            node.transform);
        label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, 1f);
        label.rectTransform.anchoredPosition = new Vector2(0f, 28f);
        label.rectTransform.sizeDelta = new Vector2(230f, 36f);

        var cap = new GameObject("Native key cap", typeof(RectTransform), typeof(Image));
        cap.transform.SetParent(node.transform, false);
        var capRect = cap.GetComponent<RectTransform>();
        capRect.anchorMin = capRect.anchorMax = new Vector2(.5f, 0f);
        capRect.pivot = new Vector2(.5f, 1f);
        capRect.anchoredPosition = new Vector2(0f, -8f);
        capRect.sizeDelta = new Vector2(36f, 36f);
        var capImage = cap.GetComponent<Image>();
        // The key cap uses the native selected-slot sprite, or the slot fill when that sprite is
        // missing.
        CopyImage(template.selectedSlotIcon != null ? template.selectedSlotIcon : template.fill, capImage);
        capImage.raycastTarget = false;
        var key = MakeText(template.nameText, "Key", 23f, TextAlignmentOptions.Center, cap.transform);
        key.text = "";
        // Auto sizing lets long binding names shrink between sizes 10 and 23 to fit the cap.
        key.enableAutoSizing = true;
        key.fontSizeMin = 10f;
        key.fontSizeMax = 23f;
        key.color = new Color(0.35f, 0.49f, 0.49f, 1f);
        key.rectTransform.anchorMin = Vector2.zero;
        key.rectTransform.anchorMax = Vector2.one;
        key.rectTransform.offsetMin = key.rectTransform.offsetMax = Vector2.zero;
        return new Slot { View = view, Rect = rectTransform, Key = key, Label = label, Icon = icon, InactiveIcon = icon + "_inactive" };
    }

    /// <summary>
    /// Creates a text styled from the native one, which does not wrap and ignores raycasts. It is
    /// parented to the overlay root unless another parent is given.
    /// </summary>
    TextMeshProUGUI MakeText(TextMeshProUGUI template, string name, float size, TextAlignmentOptions alignment, Transform parent = null)
    {
        var node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent ?? _rect, false);
        var text = node.AddComponent<TextMeshProUGUI>();
        text.font = template.font;
        text.fontSharedMaterial = template.fontSharedMaterial;
        text.fontStyle = template.fontStyle;
        text.fontSize = size;
        text.color = template.color;
        text.alignment = alignment;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return text;
    }

    /// <summary>
    /// Copies the sprite, color, image type and pixels-per-unit multiplier, so slices and tint
    /// match the source.
    /// </summary>
    static void CopyImage(Image source, Image target)
    {
        target.sprite = source.sprite;
        target.color = source.color;
        target.type = source.type;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    /// <summary>
    /// Runs before canvases render, so the clones follow any native slot movement from the same
    /// frame. Position runs only while the overlay is active and its slots exist.
    /// </summary>
    void LateLayout()
    {
        if (_root != null && _root.activeInHierarchy && _pickaxe != null && _gui != null) Position(_buildVisible);
    }

    /// <summary>
    /// Lays out the clones along the axis of the native slot row. The pickaxe goes left of the
    /// leftmost native element with a gap, and the blueprint goes left of the pickaxe. The piece
    /// slots are lifted above the row near items[2], and the materials row is placed above that.
    /// </summary>
    void Position(bool buildVisible)
    {
        var first = _gui.items[0].rectTransform;
        var delta = _gui.items[1].rectTransform.position - first.position;
        // When the first two slots overlap, a spacing of 1.18 slot widths along the slot's own x
        // axis is used instead.
        if (delta.magnitude < .01f) delta = first.TransformVector(new Vector3(_nativeSize.x * 1.18f, 0f, 0f));
        var axis = delta.normalized;
        float left = float.PositiveInfinity;
        // Reserve lowers `left` to the smallest projection onto the axis of any corner of a native
        // element.
        void Reserve(InventoryItemUI view)
        {
            if (view?.rectTransform == null) return;
            view.rectTransform.GetWorldCorners(_slotCorners);
            foreach (var corner in _slotCorners) left = Mathf.Min(left, Vector3.Dot(corner - first.position, axis));
        }
        // Edge returns the minimum or maximum projection over the corners of both the clone's rect
        // and its view rect.
        float Edge(Slot slot, bool minimum)
        {
            float result = minimum ? float.PositiveInfinity : float.NegativeInfinity;
            for (int pass = 0; pass < 2; pass++)
            {
                (pass == 0 ? slot.Rect : slot.View.rectTransform).GetWorldCorners(_slotCorners);
                foreach (var corner in _slotCorners)
                {
                    float projected = Vector3.Dot(corner - first.position, axis);
                    result = minimum ? Mathf.Min(result, projected) : Mathf.Max(result, projected);
                }
            }
            return result;
        }
        foreach (var view in _gui.items) Reserve(view);
        if (_gui.temporaryItem != null && _gui.temporaryItem.gameObject.activeSelf) Reserve(_gui.temporaryItem);
        Reserve(_gui.backpack);
        float halfWidth = Mathf.Abs(Vector3.Dot(first.TransformVector(new Vector3(_nativeSize.x * .5f, 0f, 0f)), axis));
        // The gap is the native spacing between slots, with a floor of 18% of a half slot. For
        // example, spacing 100 and half width 40 give max(20, 7.2) = 20.
        float gap = Mathf.Max(delta.magnitude - halfWidth * 2f, halfWidth * .18f);
        Place(_pickaxe, first.position - delta, first);
        // Moves the pickaxe so that its rightmost edge ends one gap before the leftmost native
        // element.
        _pickaxe.Rect.position += axis * (left - gap - Edge(_pickaxe, false));
        Place(_blueprint, _pickaxe.Rect.position - delta, first);
        _blueprint.Rect.position += axis * (Edge(_pickaxe, true) - gap - Edge(_blueprint, false));
        var lift = first.TransformVector(new Vector3(0f, _nativeSize.y + 76f, 0f));
        // items[2] is the anchor, or the last slot when fewer exist.
        var anchor = _gui.items[Math.Min(2, _gui.items.Length - 1)].rectTransform.position;
        for (int i = 0; i < 4; i++)
            Place(_pieces[i], anchor + delta * (_simpleBuild ? i == 0 ? -1f : 0f : i - 3.0f) + lift, first);
        // The materials row moves up by the lift only in build mode.
        _resources.rectTransform.position = anchor + delta * .5f + (buildVisible ? lift : Vector3.zero) +
            first.TransformVector(new Vector3(0f, _nativeSize.y * 1.65f, 0f));
    }

    /// <summary>
    /// Copies the template's world rotation and sets a local scale equal to its world scale divided
    /// by the overlay's. For example, a template scale of 1.5 under a parent of 0.75 gives a local
    /// scale of 2.
    /// </summary>
    void Place(Slot slot, Vector3 position, RectTransform template)
    {
        slot.Rect.position = position;
        slot.Rect.rotation = template.rotation;
        var parent = _rect.lossyScale;
        var source = template.lossyScale;
        slot.Rect.localScale = new Vector3(source.x / parent.x, source.y / parent.y, source.z / parent.z);
        slot.Rect.sizeDelta = _nativeSize;
    }

    void SetPairedKey(Slot slot, string primary, string alternate)
    {
        string primaryLabel = BuildBindings.Label(primary);
        string alternateLabel = BuildBindings.Label(alternate);
        if (slot.PrimaryKeyLabel == primaryLabel && slot.AlternateKeyLabel == alternateLabel) return;
        slot.PrimaryKeyLabel = primaryLabel;
        slot.AlternateKeyLabel = alternateLabel;
        // When both bindings have the same label it is shown once; otherwise both are shown, as in
        // "Q / E".
        SetKey(slot, primaryLabel == alternateLabel ? primaryLabel : primaryLabel + " / " + alternateLabel);
    }

    void SetKey(Slot slot, string label)
    {
        // Returning on an unchanged label also skips measuring the text below.
        if (slot.Key.text == label) return;
        slot.Key.text = label;
        // The key cap stays at least 36 units wide and grows with longer
        // text up to the larger of 70 units and the native slot width.
        if (slot.Key.transform.parent is RectTransform cap)
            cap.sizeDelta = new Vector2(Mathf.Clamp(slot.Key.GetPreferredValues(label, 10000f, 36f).x + 12f, 36f, Mathf.Max(70f, _nativeSize.x)), 36f);
    }

    /// <summary>
    /// Shows or hides one clone. The native fill appears only when the slot is selected, the
    /// outline is always on, and the label is visible only for the selected slot unless no icon is
    /// available.
    /// </summary>
    void SetSlot(Slot slot, string label, bool selected, bool visible)
    {
        slot.Rect.gameObject.SetActive(visible);
        if (!visible) return;
        slot.View.fill.enabled = selected;
        slot.View.fill.transform.localScale = Vector3.one;
        slot.View.outline.enabled = true;
        slot.Label.text = label;
        slot.Label.gameObject.SetActive(selected);
        // When no icon can be loaded, keep the tool recognizable by showing
        // its label without replacing the native slot, fill or outline.
        var icon = selected ? Icon(slot.Icon) : Icon(slot.InactiveIcon) ?? Icon(slot.Icon);
        slot.View.icon.enabled = icon != null;
        slot.View.icon.texture = icon;
        slot.View.icon.color = Color.white;
        if (icon == null)
        {
            slot.Label.gameObject.SetActive(true);
            slot.Label.text = label;
            // The smaller font size set here stays in place on later calls that do find an icon.
            slot.Label.fontSize = 16f;
        }
    }

    /// <summary>
    /// Loads "assets/ui/&lt;name&gt;.png" from the folder of this assembly and caches it by name. A
    /// missing file or failed decode returns null without caching, and a texture that fails to
    /// decode is destroyed.
    /// </summary>
    Texture2D Icon(string name)
    {
        if (_icons.TryGetValue(name, out var texture)) return texture;
        string path = Path.Combine(Path.GetDirectoryName(typeof(NativeBuildHud).Assembly.Location),
            "assets", "ui", name + ".png");
        if (!File.Exists(path)) return null;
        // The 2x2 texture is only a container that LoadImage resizes to the size of the file's
        // image.
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        _icons[name] = texture;
        return texture;
    }

    /// <summary>
    /// Removes the render callbacks, hides the target and resets every text cache to its initial
    /// value, so a rebuilt panel writes all of its text again. Destroying the root also destroys
    /// all clones and texts under it.
    /// </summary>
    void DestroyUi()
    {
        if (_layoutBound) { Canvas.willRenderCanvases -= LateLayout; RenderPipelineManager.beginCameraRendering -= BeforeTargetCamera; _layoutBound = false; }
        HideTarget();
        _targetRoot = null; _targetHealthFill = null;
        _targetHealth = _targetConstruction = _targetEdit = null;
        _targetEditKey = null;
        _healthText = null;
        _lastRepairQuote = null;
        _lastTargetHealth = _lastTargetMaxHealth = float.NaN;
        _lastTargetPercent = -1;
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
    }

    /// <summary>
    /// The cached icon textures are destroyed here, not in DestroyUi, so they survive a rebuild
    /// when the GUI instance changes.
    /// </summary>
    public void Dispose()
    {
        DestroyUi(); _gui = null;
        foreach (var texture in _icons.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
        _icons.Clear();
    }
}
