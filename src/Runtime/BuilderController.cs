/*
 * Drives the local player's building tools each frame. It reads bound inputs and switches between
 * the pickaxe, build mode and edit mode. It works out where the aimed piece would sit on a grid
 * anchored at the session origin, then sends placement, edit, repair and remove requests through
 * the BuildSession. Tick is the per-frame entry point: it drops every tool while the player is not
 * ready, handles tool toggles, and then runs either the edit loop or a placement loop (classic
 * through UpdatePreview, simple through TickSimpleBuild). ResolvePlacement turns an aim point into
 * a grid cell using Cell horizontal and Level vertical spacing, with a chain of fallbacks for
 * ground walls, contact layers, pavement, overhead and level floors. BeginEdit sets the edit
 * state, ConfirmEdit commits it and CancelEdit clears it, while session events deliver placement
 * and edit results asynchronously; the constructor subscribes to those events and Dispose
 * unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

public sealed class BuilderController
{
    /// <summary>
    /// Horizontal grid spacing in world units. An X or Z index is the offset from the session
    /// origin divided by this and floored, so an offset of 12.0 gives index 2.
    /// </summary>
    const float Cell = 5.12f;
    /// <summary>
    /// Vertical layer spacing in world units, so layer 2 sits 7.68 units above the origin.
    /// </summary>
    const float Level = 3.84f;
    readonly BuildSession _session;
    /// <summary>
    /// Entered when build mode or the pickaxe takes over the held item and restored when both
    /// leave. TryEnter can refuse with a reason that is shown to the player.
    /// </summary>
    readonly ToolInventorySlot _toolSlot = new();
    /// <summary>
    /// Holds the baseline view of the edited piece and any in-flight edit request with its send
    /// time, which the timeout check uses.
    /// </summary>
    readonly EditCommitState _editCommit = new();
    /// <summary>
    /// Hold, repeat and request tracking for the classic place binding and the simple traversal
    /// binding.
    /// </summary>
    readonly PlacementInputState _placementInput = new();
    /// <summary>
    /// Separate tracking for the simple-build wall binding, so a wall request and a traversal
    /// request can be in flight at once and replies are matched to the right one.
    /// </summary>
    readonly PlacementInputState _simpleWallInput = new();
    readonly PickaxeTool _pickaxe;
    readonly BlueprintTool _blueprint;
    readonly EditSurface _editSurface;
    public bool Active { get; private set; }
    /// <summary>
    /// An edit is open exactly while _editingId is non-zero, so CancelEdit ends an edit by zeroing
    /// it.
    /// </summary>
    public bool Editing => _editingId != 0;
    public bool EditPending => _editCommit.Pending;
    internal int EditedMask => _editMask;
    internal int EditHoverCell => _editSurface.HoveredCell;
    public bool PickaxeEquipped => _pickaxe.Equipped;
    internal MeleeComboClock PickaxeCombo => _pickaxe.Combo;
    internal bool TryGetTreeHealth(out int health) { return _pickaxe.TryGetTreeHealth(out health); }
    /// <summary>
    /// True while build mode is open or the pickaxe is out, even when no edit is running.
    /// </summary>
    public bool OwnsInput => Active || PickaxeEquipped;
    public string EditStatus { get; private set; } = "";
    readonly NativeBuildHud _hud;
    /// <summary>
    /// Whether leaving build mode should re-equip the pickaxe. SetActive records it on entry, the
    /// pickaxe binding and SelectPickaxe force it true, and StowTools forces it false.
    /// </summary>
    bool _pickaxeBeforeBuild;
    /// <summary>
    /// Set when BeginEdit had to open build mode itself, so that CancelEdit with restoreTool closes
    /// build mode again.
    /// </summary>
    bool _exitBuildAfterEdit;
    PieceKind _kind;
    /// <summary>
    /// Starts as Floor; each simple-build tick replaces it with the kind that was last resolved by
    /// camera pitch.
    /// </summary>
    PieceKind _simpleTraversalKind = PieceKind.Floor;
    BuildMaterial _material;
    int _rotation;

    /// <summary>
    /// Last simple-build setting seen, compared in Tick to detect a switch between simple and
    /// classic mode.
    /// </summary>
    bool _simpleBuild;
    int _editingId;
    /// <summary>
    /// Scene handle captured by BeginEdit; the edit is cancelled as soon as the active scene handle
    /// differs.
    /// </summary>
    int _editScene;
    Vector3 _editAnchor;
    int _editMask;
    PieceKind _editKind;
    /// <summary>
    /// Preview object that is reused while _previewShape (kind, rotation, material) stays the same;
    /// only its position and tint change.
    /// </summary>
    GameObject _preview;
    (PieceKind Kind, int Rotation, BuildMaterial Material) _previewShape;
    bool _previewValid;
    /// <summary>
    /// Latest resolved target spec. Null means nothing is aimed, and PlacementValid treats that as
    /// valid so the HUD shows no error.
    /// </summary>
    PieceSpec _candidate;
    bool _valid;
    string _invalidReason;
    (int Id, int Version, int Mask, int Code) _simpleEditPreview;
    internal AutoConfirmEdits EditConfirmation { get; set; } = AutoConfirmEdits.Edit;
    /// <summary>Compatibility view of the Edit bit.</summary>
    public bool ConfirmEditOnRelease
    {
        // Reads bit 1 of the confirmation flags.
        get => (EditConfirmation & AutoConfirmEdits.Edit) != 0;
        // Sets or clears only bit 1 and leaves the others; for example, flags 3 set to false
        // become 2.
        set { EditConfirmation = (AutoConfirmEdits)(value ? (int)EditConfirmation | 1 : (int)EditConfirmation & ~1); }
    }
    Key _legacyToggleKey = Key.B;
    public Key ToggleKey
    {
        get => _legacyToggleKey;
        // Also pushes the key to BuildBindings so the legacy toggle binding follows the property.
        set { _legacyToggleKey = value; BuildBindings.SetLegacyToggle(value); }
    }
    /// <summary>
    /// In simple build this reports the live candidate's kind, falling back to the last traversal
    /// kind when nothing is aimed; classic mode reports the chosen shape.
    /// </summary>
    public PieceKind SelectedKind => BuildBindings.SimpleBuildEnabled
        ? _candidate?.Kind ?? _simpleTraversalKind
        : _kind;
    internal PieceKind SimpleTraversalKind => _simpleTraversalKind;
    public BuildMaterial SelectedMaterial => _material;
    public bool PlacementValid => _candidate == null || _valid;
    public string PlacementReason => _invalidReason;
    public bool ContactMarked => _pickaxe.HasContactMarker;

    /// <summary>
    /// Builds the helpers that share the session and hooks the session's result and context events,
    /// which Dispose unhooks again.
    /// </summary>
    public BuilderController(BuildSession session)
    {
        _session = session;
        _pickaxe = new PickaxeTool(session);
        _blueprint = new BlueprintTool();
        _editSurface = new EditSurface(session);
        _hud = new NativeBuildHud(session);
        _session.EditResultReceived += OnEditResult;
        _session.EditContextChanged += OnEditContextChanged;
        _session.PlacementResultReceived += OnPlacementResult;
    }

    internal void LabSwing()
    {
        // Equips through the normal path first, so the tool slot rules apply before the swing.
        SelectPickaxe();
        _pickaxe.LabSwing(4f);
    }

    internal void LabBeginEdit() => BeginEdit();

    internal void UpdateHud()
    {
        // Runs before the HUD tick so the HUD reads this frame's simple-edit preview state.
        UpdateSimpleEditPreview();
        _hud.Tick(this);
    }

    internal (int State, string Text, string Icon) TargetHudState => _hud.TargetState;

    internal void UpdatePose() => ToolPoseRig.Tick(Active, PickaxeEquipped, _pickaxe.Combo);
    internal void PrepareEditAssets() => _editSurface.PrepareAssets();
    internal IEnumerable<(string Icon, System.Action Done)> PrepareBuildingHudIcons() =>
        _hud.PrepareBuildingIcons();

    /// <summary>
    /// True only when the local character exists and is fully conscious, no loading screen is
    /// showing, and no GUI window or wheel is blocking input. A missing GUIManager counts as not
    /// blocking.
    /// </summary>
    public static bool PlayerReady()
    {
        var character = Character.localCharacter;
        return character != null && character.data != null && character.data.fullyConscious &&
            !global::LoadingScreenHandler.loading &&
            (GUIManager.instance == null || (!GUIManager.instance.windowBlockingInput && !GUIManager.instance.wheelActive));
    }

    public void Tick()
    {
        var keyboard = Keyboard.current;
        // While bindings are unregistered, the player is not ready or the window has no focus,
        // every tool is put away and the camera and input isolation are released. This repeats
        // every frame until the conditions clear.
        if (!BuildBindings.EnsureRegistered() || !PlayerReady() || !Application.isFocused)
        {
            if (Active) SetActive(false);
            _pickaxe.SetEquipped(false); _pickaxe.SetBuildHandsHidden(false); _pickaxe.Tick(false); _blueprint.SetEquipped(false); _blueprint.Tick(false); _toolSlot.Restore();
            ToolCameraRig.Release(); InputIsolation.Release(); return;
        }
        bool toggle = BuildBindings.Pressed("Fortnite_ToggleBuild");
        bool pickaxe = BuildBindings.Pressed("Fortnite_Pickaxe") || BuildBindings.Pressed("Fortnite_PickaxeAlternate");
        bool simpleBuild = BuildBindings.SimpleBuildEnabled;
        bool editPressed = BuildBindings.Pressed("Fortnite_Edit");
        if (toggle)
        {
            // Leaving build mode with the toggle during an edit plays the cancel cue, since
            // SetActive(false) cancels without it.
            if (Editing) EditSoundFeedback.Cancel();
            SetActive(!Active);
        }
        if (BuildBindings.Pressed("Fortnite_Camera")) ToolCameraRig.ThirdPersonEnabled = !ToolCameraRig.ThirdPersonEnabled;
        if (pickaxe)
        {
            if (Editing) EditSoundFeedback.Cancel();
            // Pressing the pickaxe binding in build mode marks the pickaxe for re-equipping, which
            // SetActive(false) then does.
            if (Active) { _pickaxeBeforeBuild = true; SetActive(false); }
            else if (_pickaxe.Equipped) { _pickaxe.SetEquipped(false); _toolSlot.Restore(); }
            else if (_toolSlot.TryEnter(out var fullReason)) { _pickaxe.SetEquipped(true); }
            else _session.Say(fullReason);
        }
        // Direct shape keys open build mode only from outside it, and only when no other tool key
        // was pressed this frame. Alternate shape bindings are ignored here and are read only once
        // build mode is open.
        var selected = Active || simpleBuild || toggle || pickaxe || editPressed
            ? null
            : ReadShapeSelection(includeAlternates: false);
        if (selected.HasValue)
        {
            var kind = selected.Value;
            // SetActive can refuse when the tool slot cannot be entered, so the kind is taken only
            // if build mode actually opened.
            SetActive(true);
            if (Active)
            {
                _kind = kind;
                // A place binding held while opening must be released before it can place,
                // otherwise the opening press would also drop a piece.
                _placementInput.SuppressUntilRelease(BuildBindings.Held("Fortnite_Place"));
            }
        }
        if (!Active && PickaxeEquipped && !toggle && !pickaxe)
        {
            int pressedSlot = -1;
            // With the pickaxe out and build mode closed, the first native item slot pressed (0 to
            // 3) stows the pickaxe and restores that slot.
            for (int slot = 0; slot < 4; slot++) if (BuildBindings.NativeSlotPressed(slot)) { pressedSlot = slot; break; }
            if (pressedSlot >= 0)
            {
                _pickaxe.SetEquipped(false);
                _toolSlot.Restore(pressedSlot);
            }
        }
        bool openingEdit = !Active && editPressed;
        // Opening an edit from outside build mode enters build mode with openingEdit, which skips
        // the isolation tick. A successful BeginEdit ticks isolation itself with Editing true, so
        // the tick here runs only when no edit began.
        if (openingEdit) BeginEdit();
        if (!openingEdit || !Editing) InputIsolation.Tick(Active, PickaxeEquipped, Editing);
        _pickaxe.SetBuildHandsHidden(Active);
        // Pickaxe swings are disabled while an edit grid is open.
        _pickaxe.Tick(!Editing);
        _blueprint.SetEquipped(Active);
        _blueprint.Tick(true);
        // The rest applies only inside build mode, and not on the frame an edit was opened from
        // outside it.
        if (!Active || openingEdit) return;
        // Escape first cancels an open edit, restoring the earlier tool, and otherwise leaves
        // build mode.
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) { if (Editing) CancelEdit(restoreTool: true, userCancelled: true); else SetActive(false); return; }
        if (Editing)
        {
            if (_editScene != SceneManager.GetActiveScene().handle) { CancelEdit(); return; }
            _session.World.Pieces.TryGetValue(_editingId, out var edited);
            // Compares the live piece with the baseline captured at BeginEdit; a deleted or
            // externally changed piece ends the edit.
            var state = _editCommit.Inspect(edited);
            if (state == EditViewState.Missing || state == EditViewState.Changed)
            {
                CancelEdit();
                _session.Say(state == EditViewState.Missing
                    ? "The structure no longer exists" : "The structure changed; reopen its edit grid");
                return;
            }
            if (BuildBindings.Pressed("Fortnite_CancelEdit")) { CancelEdit(restoreTool: true, userCancelled: true); return; }
            // While a commit is in flight the surface runs without auto-confirm. On timeout the
            // commit is cleared and a resync is requested; an edit still awaiting its own commit
            // is abandoned, and otherwise the player is asked to confirm again. Either way nothing
            // else runs this frame.
            if (_editCommit.Pending)
            {
                _editSurface.Tick(false, AutoConfirmEdits.None);
                if (_editCommit.TimedOut(Time.realtimeSinceStartupAsDouble))
                {
                    _editCommit.Finish(); _session.RequestEditResync();
                    if (state == EditViewState.AwaitingOwnCommit) { CancelEdit(); _session.Say("Edit confirmation was not received; refreshing the structure"); return; }
                    EditStatus = "No edit confirmation received. Try confirming again."; _session.Say(EditStatus);
                }
                return;
            }
            // Permission is checked every frame because ownership or rules can change while the
            // grid is open.
            if (!_session.World.CanEdit(_session.Network.LocalActor, _editingId, out var editReason))
            { CancelEdit(); _session.Say(editReason); return; }
            // Moving beyond the edit cancel distance closes the edit and restores the earlier
            // tool.
            if (!BuildAimQuery.WithinEditCancelDistance(edited.Spec, _session.Origin, Character.localCharacter.Head))
            { CancelEdit(restoreTool: true); return; }
            // The anchor is refreshed before the surface tick, and the mask is copied after it, so
            // that ConfirmEdit sends the selection from this frame.
            RefreshEditAnchor(); _editSurface.Tick(true, EditConfirmation); _editMask = _editSurface.Mask;
            // The edit binding that opened the grid also confirms it, just as the confirm binding
            // and the surface's own confirm request do.
            if (BuildBindings.Pressed("Fortnite_Edit") || BuildBindings.Pressed("Fortnite_ConfirmEdit") || _editSurface.ConfirmRequested) ConfirmEdit();
            return;
        }
        // Switching between simple and classic mode mid-build suppresses the newly relevant
        // bindings until they are released, so a key already held does not fire under the new
        // mode.
        if (simpleBuild != _simpleBuild)
        {
            _simpleBuild = simpleBuild;
            _placementInput.SuppressUntilRelease(BuildBindings.Held(simpleBuild ? "Fortnite_SimpleTraversal" : "Fortnite_Place"));
            _simpleWallInput.SuppressUntilRelease(simpleBuild && BuildBindings.Held("Fortnite_SimpleWall"));
        }
        // Classic mode accepts alternate shape keys too, but skips them when a direct shape key
        // already chose a kind this frame.
        if (!simpleBuild && !selected.HasValue)
        {
            var shape = ReadShapeSelection(includeAlternates: true);
            if (shape.HasValue) _kind = shape.Value;
        }
        // Rotation cycles through quarter turns 0 to 3.
        if (BuildBindings.Pressed("Fortnite_Rotate")) _rotation = (_rotation + 1) % 4;
        // Material cycles through three values, for example 2 becomes 0.
        if (BuildBindings.Pressed(simpleBuild ? "Fortnite_SimpleMaterial" : "Fortnite_Material")) _material = (BuildMaterial)(((int)_material + 1) % 3);
        SelectAffordableMaterial();
        // Inside build mode the edit binding starts an edit instead of placing. Remove is offered
        // only in creative sessions.
        if (BuildBindings.Pressed("Fortnite_Edit")) BeginEdit();
        else
        {
            if (BuildBindings.Pressed("Fortnite_Repair")) TargetCommand("repair");
            if (BuildBindings.Pressed("Fortnite_Remove") && _session.Creative) TargetCommand("remove");
            if (simpleBuild) TickSimpleBuild();
            else
            {
                UpdatePreview();
                SubmitPlacement(_placementInput, BuildBindings.Held("Fortnite_Place"),
                    BuildBindings.Pressed("Fortnite_Place"), (_candidate, _valid, _invalidReason));
            }
        }
    }

    /// <summary>
    /// When placement has a cost and the inventory cannot afford the current material, the next two
    /// materials are tried in cyclic order and the first affordable one is selected. Nothing
    /// changes when the cost is zero, the local actor has no inventory, or no material is
    /// affordable. Example: current 1, cost 10, stock [12, 3, 4] tries 2 (4), then 0 (12), and
    /// selects 0.
    /// </summary>
    void SelectAffordableMaterial()
    {
        int cost = _session.World.Options.PlacementCost;
        if (cost == 0 || !_session.World.Inventories.TryGetValue(_session.Network.LocalActor, out var inventory) ||
            inventory.Get(_material) >= cost) return;
        for (int i = 1; i < 3; i++)
        {
            var candidate = (BuildMaterial)(((int)_material + i) % 3);
            if (inventory.Get(candidate) >= cost) { _material = candidate; return; }
        }
    }

    /// <summary>
    /// Checks in the order roof, ramp, floor, wall, so when several shape keys are pressed in the
    /// same frame the earlier one wins.
    /// </summary>
    static PieceKind? ReadShapeSelection(bool includeAlternates)
    {
        if (BuildBindings.Pressed("Fortnite_Roof") || includeAlternates && BuildBindings.Pressed("Fortnite_RoofAlternate")) return PieceKind.Roof;
        if (BuildBindings.Pressed("Fortnite_Ramp") || includeAlternates && BuildBindings.Pressed("Fortnite_RampAlternate")) return PieceKind.Ramp;
        if (BuildBindings.Pressed("Fortnite_Floor") || includeAlternates && BuildBindings.Pressed("Fortnite_FloorAlternate")) return PieceKind.Floor;
        if (BuildBindings.Pressed("Fortnite_Wall") || includeAlternates && BuildBindings.Pressed("Fortnite_WallAlternate")) return PieceKind.Wall;
        return null;
    }

    void SubmitPlacement(PlacementInputState input, bool held, bool pressed,
        (PieceSpec Spec, bool Valid, string Reason) target, bool allowRepeat = true)
    {
        // The input state decides from time, hold, press and target whether to submit, report the
        // target as invalid, or do nothing; repeat placement while held is governed by
        // allowRepeat.
        var decision = input.Step(Time.unscaledTimeAsDouble, held, pressed,
            target.Spec, target.Valid, target.Reason, allowRepeat);
        if (decision == PlacementInputDecision.Submit)
        {
            var command = _session.CreatePlacementRequest(target.Spec);
            string slot = PlacementInputState.CanonicalSlot(target.Spec);
            // The request is tracked before sending, so a reply can be matched; a failed send
            // completes it at once with sent false so the slot is free again.
            input.TrackRequest(command.Spec, command.RequestId);
            if (!_session.Request(command))
            {
                input.CompleteRequest(slot, command.RequestId, sent: false);
                _session.Say("Could not send the placement. Try again.");
            }
        }
        else if (decision == PlacementInputDecision.Invalid) _session.Say(target.Reason);
    }

    void OnPlacementResult(BuildPlacementResult result)
    {
        // A PieceId of zero or less means rejected. A positive id is Visible if the piece is
        // already in the world and AwaitingVisibility otherwise.
        var outcome = PlacementRequestOutcome.Rejected;
        if (result.PieceId > 0) outcome = _session.World.Pieces.ContainsKey(result.PieceId)
            ? PlacementRequestOutcome.Visible : PlacementRequestOutcome.AwaitingVisibility;
        // Classic or traversal input is tried first and the wall input only if that one did not
        // claim the result.
        bool handled = _placementInput.CompleteRequest(result.Slot, result.RequestId,
                out var acknowledgedSpec, outcome) ||
            _simpleWallInput.CompleteRequest(result.Slot, result.RequestId,
                out acknowledgedSpec, outcome);
        // Messages are shown only for claimed results while build mode is open, no edit is running
        // and the acknowledged spec matches the current candidate, so replies for earlier aims
        // stay silent.
        if (!handled || !Active || Editing ||
            !PieceGeometry.Same(acknowledgedSpec, _candidate)) return;
        if (result.PieceId > 0) _session.Say($"Placed {acknowledgedSpec.Kind}");
        else if (!string.IsNullOrEmpty(result.Reason)) _session.Say(result.Reason);
    }

    public void SetActive(bool value) => SetActive(value, openingEdit: false);

    void SetActive(bool value, bool openingEdit)
    {
        // Repeat calls with the same value do nothing, so the entry and exit steps run once per
        // change.
        if (Active == value) return;
        using var profile = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.ToolActivate, value);
        // Entering needs the tool slot; when it is refused the player is told why and build mode
        // stays closed.
        if (value && !_toolSlot.TryEnter(out var fullReason)) { _session.Say(fullReason); return; }
        // restoreTool false keeps CancelEdit from calling SetActive(false) again while this call
        // is leaving.
        if (!value) CancelEdit(restoreTool: false);
        // The simple-build flag is re-read here so Tick does not treat the next frame as a mode
        // switch.
        Active = value; _placementInput.Reset(); _simpleWallInput.Reset(); _candidate = null; _simpleBuild = BuildBindings.SimpleBuildEnabled;
        // Records whether the pickaxe was out, so leaving build mode can bring it back.
        if (value) { _pickaxeBeforeBuild = _pickaxe.Equipped; _pickaxe.SetEquipped(false); }
        if (value) FortniteAudio.PlayAction("BlueprintEquip", 0.5f, 0.035155978f);
        if (value)
        {
            // Any primary or secondary use of the held item is cancelled when entering build mode.
            if (Character.localCharacter?.data?.currentItem != null)
            {
                Character.localCharacter.data.currentItem.CancelUsePrimary();
                Character.localCharacter.data.currentItem.CancelUseSecondary();
            }
        }
        if (!value)
        {
            // On exit the pickaxe returns if it was out before; otherwise the held item slot is
            // restored.
            ClearPreview(); _pickaxe.SetEquipped(_pickaxeBeforeBuild); if (!_pickaxeBeforeBuild) _toolSlot.Restore();
        }
        _pickaxe.SetBuildHandsHidden(value);
        _blueprint.SetEquipped(value);
        // BeginEdit opens build mode with openingEdit, so this skips the isolation tick and the
        // announcement, and BeginEdit ticks isolation with Editing set.
        if (openingEdit) return;
        InputIsolation.Tick(Active, PickaxeEquipped, Editing);
        if (value && _simpleBuild) _session.Say($"Simple Build — {BuildBindings.Label("Fortnite_SimpleTraversal")} places by aim, {BuildBindings.Label("Fortnite_SimpleWall")} places walls");
        else _session.Say(value ? $"Builder ready — {BuildBindings.PairLabel("Fortnite_Wall", "Fortnite_WallAlternate")} / {BuildBindings.PairLabel("Fortnite_Floor", "Fortnite_FloorAlternate")} / {BuildBindings.PairLabel("Fortnite_Ramp", "Fortnite_RampAlternate")} / {BuildBindings.PairLabel("Fortnite_Roof", "Fortnite_RoofAlternate")} select pieces" : $"Press {BuildBindings.Label("Fortnite_ToggleBuild")} to open the builder");
    }

    public void SelectPickaxe()
    {
        // Leaving build mode with the flag set re-equips the pickaxe through SetActive(false);
        // outside build mode the tool slot must be entered first.
        if (Active) { _pickaxeBeforeBuild = true; SetActive(false); }
        else if (_toolSlot.TryEnter(out var reason)) _pickaxe.SetEquipped(true); else _session.Say(reason);
        InputIsolation.Tick(Active, PickaxeEquipped, Editing);
    }

    public void StowTools()
    {
        // Clearing the flag first keeps SetActive(false) from re-equipping the pickaxe before it
        // is stowed.
        if (Active) { _pickaxeBeforeBuild = false; SetActive(false); }
        _pickaxe.SetEquipped(false); _toolSlot.Restore();
        InputIsolation.Tick(false, false, false);
    }

    void UpdatePreview()
    {
        // The preview is only updated when an aim point exists; TryGetPlacementAim has already
        // cleared it otherwise.
        if (TryGetPlacementAim(out var camera, out var point, out var hit, out var tag))
            ApplyPlacementPreview(ResolvePlacement(camera, point, hit, tag, _kind, _rotation));
    }

    /// <summary>
    /// Clears the preview and returns false when the grid is not initialised, there is no camera,
    /// or no point lies within reach. A physical hit is preferred, then a free point along the
    /// camera ray; the tag comes only from a physical hit.
    /// </summary>
    bool TryGetPlacementAim(out Transform camera, out Vector3 point, out RaycastHit hit, out BuildPieceTag tag)
    {
        camera = null; point = default; hit = default; tag = null;
        if (!_session.Initialized)
        {
            ApplyPlacementPreview(default);
            _session.Say("Waiting for the host's building grid");
            return false;
        }
        if (MainCamera.instance == null) { ApplyPlacementPreview(default); return false; }
        camera = MainCamera.instance.transform;
        bool hasPhysicalHit = Aim(out hit, _session.Reach);
        if (hasPhysicalHit) point = hit.point;
        else
        {
            hit = default;
            if (!BuildAimQuery.TryFreePoint(new Ray(camera.position, camera.forward), Character.localCharacter, _session.Reach, out point))
            {
                ApplyPlacementPreview((null, false, "Aim within building reach")); return false;
            }
        }
        tag = hasPhysicalHit ? hit.collider.GetComponentInParent<BuildPieceTag>() : null;
        return true;
    }

    void TickSimpleBuild()
    {
        bool traversalHeld = BuildBindings.Held("Fortnite_SimpleTraversal");
        bool traversalPressed = BuildBindings.Pressed("Fortnite_SimpleTraversal");
        bool wallHeld = BuildBindings.Held("Fortnite_SimpleWall");
        bool wallPressed = BuildBindings.Pressed("Fortnite_SimpleWall");
        // A wall is wanted while its key is held or pressed, or while the wall input still holds a
        // queued press.
        bool wantsWall = wallHeld || wallPressed || _simpleWallInput.HasPendingPress;
        (PieceSpec Spec, bool Valid, string Reason) traversalTarget = default, wallTarget = default;
        if (TryGetPlacementAim(out var camera, out var point, out var hit, out var tag))
        {
            // Pitch in degrees from the forward vector's Y part; for example Y 0.5 gives 30
            // degrees.
            float pitch = Mathf.Asin(Mathf.Clamp(camera.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // When the profile gives no selection for this pitch, the traversal target stays
            // default with a null spec, so nothing is previewed or sent for it.
            if (SimpleBuildProfile.TrySelect(pitch, out var selection))
            {
                traversalTarget = ResolvePlacement(camera, point, hit, tag, selection.Primary,
                    (_rotation + selection.PrimaryRotationOffset) % 4);
                // When the profile allows it and the primary slot is occupied and invalid, a roof
                // is tried instead. For a floor, the roof goes in the same cell, turned to face
                // the view; other kinds resolve a roof from the aim.
                if (selection.TriesCone && traversalTarget.Spec != null && !traversalTarget.Valid &&
                    _session.World.IsPlacementSlotOccupied(traversalTarget.Spec))
                {
                    if (selection.Primary == PieceKind.Floor)
                    {
                        var roof = new PieceSpec(traversalTarget.Spec.Cell, PieceKind.Roof,
                            PlacementMath.ViewRotation(camera.eulerAngles.y, _rotation), _material);
                        traversalTarget = (roof, ValidatePlacementPreview(roof, out var reason), reason);
                    }
                    else traversalTarget = ResolvePlacement(camera, point, hit, tag, PieceKind.Roof, _rotation);
                }
                _simpleTraversalKind = traversalTarget.Spec?.Kind ?? selection.Primary;
            }
            if (wantsWall) wallTarget = ResolvePlacement(camera, point, hit, tag, PieceKind.Wall, _rotation);
            // While a wall is wanted the preview shows the wall target rather than the traversal
            // target.
            ApplyPlacementPreview(wantsWall ? wallTarget : traversalTarget);
        }
        // Both submissions run every tick, even when aiming failed, so held-key state keeps
        // advancing. Roof targets do not repeat while held; walls do.
        SubmitPlacement(_placementInput, traversalHeld, traversalPressed, traversalTarget,
            traversalTarget.Spec?.Kind != PieceKind.Roof);
        SubmitPlacement(_simpleWallInput, wallHeld, wallPressed, wallTarget, allowRepeat: true);
    }

    (PieceSpec Spec, bool Valid, string Reason) ResolvePlacement(
        Transform camera, Vector3 point, RaycastHit hit, BuildPieceTag tag, PieceKind kind, int turns)
    {
        // Rotation is the camera yaw snapped to quarter turns, plus the manual turns.
        int rotation = PlacementMath.ViewRotation(camera.eulerAngles.y, turns);
        bool anyTerrainHit = hit.collider != null;
        var delta = point - _session.Origin;
        // Example: delta (12.0, 3.0, -1.0) gives x 2 and z -1; a floor rounds y to 1, and other
        // kinds floor 0.78 + 0.04 to 0.
        var fractional = new Vector3(delta.x / Cell, delta.y / Level, delta.z / Cell);
        int x = Mathf.FloorToInt(fractional.x), z = Mathf.FloorToInt(fractional.z);
        // The 0.04 offset lets a point just under a layer boundary count as the upper layer;
        // delta.y 3.70 gives 0.9635 + 0.04, which floors to 1.
        int y = kind == PieceKind.Floor ? Mathf.RoundToInt(fractional.y) : Mathf.FloorToInt(fractional.y + 0.04f);
        GridCell? terrainOccupiedSlot = null;
        bool terrainSupportAligned = false;
        BuildPiece aimedPiece = null;
        if (tag != null) _session.World.Pieces.TryGetValue(tag.PieceId, out aimedPiece);
        // Without manual turns, a floor or wall aimed at the lower part of an intact wall first
        // tries the near ground cell. It is returned when valid or when its slot is occupied, so
        // the conflict shows there instead of elsewhere.
        if (turns == 0 && kind is PieceKind.Floor or PieceKind.Wall &&
            TryNearGroundWallCell(camera, point, aimedPiece, rotation, out var groundWallCell))
        {
            var groundWall = new PieceSpec(groundWallCell, kind, rotation, _material);
            bool groundWallValid = ValidatePlacementPreview(groundWall, out var groundWallReason);
            if (groundWallValid || _session.World.IsPlacementSlotOccupied(groundWall))
                return (groundWall, groundWallValid, groundWallReason);
        }
        if (kind == PieceKind.Wall)
        {
            // A centre is passed only when the player is grounded and looking down at
            // upward-facing terrain below their own centre with no piece tag, so TryWallCell can
            // use the player's position.
            System.Numerics.Vector3? centre = null;
            var character = Character.localCharacter;
            if (anyTerrainHit && character != null && character.data.isGrounded && camera.forward.y < 0f &&
                hit.normal.y > 0f && (1 << hit.collider.gameObject.layer & BuildSession.TerrainMask) != 0 &&
                tag == null && point.y < character.Center.y)
                centre = Numerics(character.Center);
            // If no wall cell can be derived, the target has no spec and is reported invalid.
            if (!PlacementMath.TryWallCell(Numerics(point), Numerics(_session.Origin), Cell,
                    Level, rotation, out var wall, centre))
                return (null, false, "Placement point is invalid");
            // Without manual turns, the forward wall cell, when one exists, replaces the derived
            // cell.
            if (turns == 0 && character != null && PlacementMath.TryForwardWallCell(wall, Numerics(character.Center),
                Numerics(_session.Origin), Cell, Level, rotation, out var forwardWall))
                wall = forwardWall;
            // An intact, unedited floor that is not collapsing, hit on its nearly flat top while
            // looking down.
            bool undestroyedFloor = aimedPiece != null && aimedPiece.Spec.Kind == PieceKind.Floor &&
                aimedPiece.Spec.EditMask == BuildRules.FullMask(PieceKind.Floor) && !aimedPiece.IsCollapsePending &&
                hit.normal.y >= .999f && camera.forward.y < 0f;
            // On terrain, a near-wall slot is just recorded. On such a floor it counts only when
            // the slot equals the floor's cell and the player stands on a floor on the same layer,
            // and then it is also marked as aligned with support.
            if (turns == 0 && character != null && (tag == null || undestroyedFloor))
            {
                var ceilingContact = Numerics(point);
                if (PlacementMath.TryNearWallCell(Numerics(camera.position), ceilingContact, Numerics(character.Center),
                        Numerics(_session.Origin), Cell, Level,
                        rotation, wall, out var adjacentWall) ||
                    (tag == null && anyTerrainHit && PlacementMath.TryNearWallCell(Numerics(camera.position),
                        ceilingContact, Numerics(character.Center), Numerics(_session.Origin), Cell,
                        Level, rotation, wall, out adjacentWall, allowAdjacentRow: true) &&
                        TryAdjacentPavementCell(camera, hit, new GridCell(x, Mathf.RoundToInt(fractional.y), z),
                            out var pavementWall)))
                    if (tag == null) terrainOccupiedSlot = adjacentWall;
                    else if (aimedPiece.Spec.Cell.Equals(adjacentWall) &&
                            TryStandingFloorCell(character, out var standingFloor, out var _) &&
                            standingFloor.Y == adjacentWall.Y) { terrainOccupiedSlot = adjacentWall; terrainSupportAligned = true; }
            }
            // The wall cell overrides the fractional indices computed above.
            x = wall.X; y = wall.Y; z = wall.Z;
        }
        if (aimedPiece != null)
        {
            // When the aimed piece gives a contact layer for this kind, that layer replaces the
            // computed Y.
            if (PlacementMath.TryContactLayer(kind, aimedPiece.Spec, Numerics(point), Numerics(_session.Origin),
                    Level, out int contactLayer))
                y = contactLayer;
            if (kind == PieceKind.Floor && aimedPiece.Spec.Kind == PieceKind.Floor)
            {
                // Floor on floor starts at the aimed floor's cell. A hit more than a quarter cell
                // (1.28) from the centre on its larger axis steps one cell that way: offset (1.5,
                // 0.3) moves x up by 1, while (1.0, -1.2) stays put.
                x = aimedPiece.Spec.Cell.X; z = aimedPiece.Spec.Cell.Z;
                var targetCenter = _session.Origin + PieceVisuals.CellPosition(aimedPiece.Spec.Cell) +
                    new Vector3(Cell * .5f, 0f, Cell * .5f);
                var tileOffset = point - targetCenter;
                if (Mathf.Max(Mathf.Abs(tileOffset.x), Mathf.Abs(tileOffset.z)) > Cell * .25f)
                {
                    if (Mathf.Abs(tileOffset.x) > Mathf.Abs(tileOffset.z)) x += tileOffset.x >= 0f ? 1 : -1;
                    else z += tileOffset.z >= 0f ? 1 : -1;
                }
                y = aimedPiece.Spec.Cell.Y;
            }
            else if (kind == PieceKind.Ramp && aimedPiece.Spec.Kind == PieceKind.Ramp &&
                hit.normal.y > .2f && rotation == aimedPiece.Spec.Rotation)
            {
                // Ramp on a ramp of the same rotation, hit on an upward-facing surface, can extend
                // the run.
                var center = _session.Origin + PieceVisuals.CellPosition(aimedPiece.Spec.Cell) +
                    new Vector3(Cell * .5f, 0f, Cell * .5f);
                // The hit is turned into the ramp's unrotated frame and shifted by half a cell, so
                // local coordinates run from 0 to Cell across the tile and z measures travel along
                // the ramp.
                var localHit = Quaternion.Euler(0f, -aimedPiece.Spec.Rotation * 90f, 0f) * (point - center) +
                    new Vector3(Cell * .5f, 0f, Cell * .5f);
                float travel = localHit.z;
                if (travel > 3.6864002f)
                {
                    var localForward = Quaternion.Euler(0f, rotation * 90f, 0f) * Vector3.forward;
                    // Step direction from the rotation: rotation 1 turns forward to (1, 0, 0),
                    // giving stepX 1 and stepZ 0.
                    int stepX = Mathf.RoundToInt(localForward.x), stepZ = Mathf.RoundToInt(localForward.z);
                    var origin = aimedPiece.Spec.Cell;
                    // When the ramp already sits one step ahead over a full floor, the new ramp
                    // reuses that cell; otherwise it goes one cell forward and one layer up.
                    if (turns == 0 && IsAdjacentRampOverFloor(aimedPiece, stepX, stepZ))
                    { x = origin.X; y = origin.Y; z = origin.Z; }
                    else { x = origin.X + stepX; y = origin.Y + 1; z = origin.Z + stepZ; }
                }
            }
        }
        // A near-wall slot found above wins when valid. When it is aligned with support and
        // occupied it is returned as invalid to show the conflict; otherwise the default cell is
        // used.
        if (terrainOccupiedSlot is GridCell realSlot)
        {
            var occupiedSpec = new PieceSpec(realSlot, kind, rotation, _material);
            if (ValidatePlacementPreview(occupiedSpec, out var validReason)) return (occupiedSpec, true, null);
            if (terrainSupportAligned && _session.World.IsPlacementSlotOccupied(occupiedSpec))
                return (occupiedSpec, false, validReason);
        }
        var spec = new PieceSpec(new GridCell(x, y, z), kind, rotation, _material);
        // Floors, ramps and roofs aimed at open ground may snap to a cell adjacent to where the
        // player stands. That cell is used when valid, or shown invalid when occupied.
        if (tag == null && kind is PieceKind.Floor or PieceKind.Ramp or PieceKind.Roof &&
            TryAdjacentPavementCell(camera, hit, spec.Cell, out var pavementCell))
        {
            var pavement = new PieceSpec(pavementCell, kind, rotation, _material);
            if (ValidatePlacementPreview(pavement, out var pavementReason)) return (pavement, true, null);
            if (_session.World.IsPlacementSlotOccupied(pavement)) return (pavement, false, pavementReason);
        }
        bool validSpec = ValidatePlacementPreview(spec, out var reason);
        // An invalid floor aimed at empty air over an empty slot tries the cell overhead, then a
        // level extension of the floor being stood on.
        if (!validSpec && !anyTerrainHit && kind == PieceKind.Floor && !_session.World.IsPlacementSlotOccupied(spec))
        {
            if (TryOverheadFloor(camera, spec.Cell, out var ceiling))
            {
                var overhead = new PieceSpec(ceiling, kind, rotation, _material);
                if (ValidatePlacementPreview(overhead, out var overheadReason)) return (overhead, true, null);
            }
            if (TryLevelFloorExtension(camera, spec.Cell, out var adjacent))
            {
                var extension = new PieceSpec(adjacent, kind, rotation, _material);
                if (ValidatePlacementPreview(extension, out var extensionReason))
                    return (extension, true, null);
                if (_session.World.IsPlacementSlotOccupied(extension))
                    return (extension, false, extensionReason);
            }
        }
        return (spec, validSpec, reason);
    }

    bool TryNearGroundWallCell(Transform camera, Vector3 point, BuildPiece wall, int rotation, out GridCell near)
    {
        near = default;
        var character = Character.localCharacter;
        var wallSpec = wall?.Spec;
        // Applies only to an intact, unedited wall that is not collapsing and is parallel to the
        // requested rotation (same parity: 0 and 2, or 1 and 3), with the camera within a small
        // pitch of level.
        if (character == null || wallSpec?.Kind != PieceKind.Wall || wall.IsCollapsePending ||
            wallSpec.EditCode != 0 ||
            wallSpec.EditMask != BuildRules.FullMask(PieceKind.Wall) || (wallSpec.Rotation & 1) != (rotation & 1) ||
            Mathf.Abs(camera.forward.y) > 0.10452846f)
            return false;
        var origin = _session.Origin;
        // Height of the hit above the wall's base; with wall layer 1 and origin y 0, a hit at 5.0
        // gives 1.16, which is accepted.
        float aimedSupportLevel = point.y - (origin.y + wallSpec.Cell.Y * Level);
        if (aimedSupportLevel < 0f || aimedSupportLevel >= 1.92f ||
            !PlacementMath.TryWallCell(Numerics(point), Numerics(origin), Cell,
                Level, rotation, out var logicalWall) ||
            !BuildAimQuery.ForwardRay(new Ray(camera.position, camera.forward), character.Head, out var forward) ||
            !PlacementMath.TryNearWallCell(Numerics(forward.origin), Numerics(point),
                Numerics(character.Center), Numerics(origin), Cell, Level,
                rotation, logicalWall, out near))
            return false;
        // The player must stand on level static terrain whose rounded layer equals the logical
        // wall's layer.
        return BuildAimQuery.Physical(new Ray(character.Head, Vector3.down), character, 2.1f,
                out var below) && IsLevelStaticFooting(below) &&
            Mathf.RoundToInt((below.point.y - origin.y) / Level) == logicalWall.Y;
    }

    /// <summary>
    /// While looking up from level static footing, an aim two layers above the footing and at most
    /// one orthogonal step from its column is redirected to the cell one layer above the footing.
    /// That happens only when the forward ray crosses that layer's plane inside the footing column.
    /// </summary>
    bool TryOverheadFloor(Transform camera, GridCell aimed, out GridCell ceiling)
    {
        ceiling = default;
        var character = Character.localCharacter;
        if (camera.forward.y <= 0f || character == null ||
            !BuildAimQuery.Physical(new Ray(character.Head, Vector3.down), character, 2.1f, out var below) ||
            !IsLevelStaticFooting(below)) return false;
        var origin = _session.Origin;
        var belowDelta = below.point - origin;
        int footingY = Mathf.RoundToInt(belowDelta.y / Level);
        int floorX = Mathf.FloorToInt(belowDelta.x / Cell);
        int floorZ = Mathf.FloorToInt(belowDelta.z / Cell);
        if (aimed.Y != footingY + 2 || Mathf.Abs(aimed.X - floorX) + Mathf.Abs(aimed.Z - floorZ) > 1 ||
            !BuildAimQuery.ForwardRay(new Ray(camera.position, camera.forward), character.Head, out var forward)) return false;
        int targetLayer = footingY + 1;
        // Distance along the forward ray to the plane of the target layer; a negative value means
        // the plane lies behind the ray origin.
        float distance = (origin.y + targetLayer * Level - forward.origin.y) / forward.direction.y;
        if (distance < 0f) return false;
        var hitDelta = forward.GetPoint(distance) - origin;
        if (floorX != Mathf.FloorToInt(hitDelta.x / Cell) ||
            floorZ != Mathf.FloorToInt(hitDelta.z / Cell)) return false;
        ceiling = new GridCell(floorX, targetLayer, floorZ);
        return true;
    }

    /// <summary>
    /// With a near-level camera while standing on a floor, an aim one layer up into an orthogonal
    /// neighbour is lowered to the standing layer: standing (3, 1, 4) with aim (4, 2, 4) gives (4,
    /// 1, 4).
    /// </summary>
    bool TryLevelFloorExtension(Transform camera, GridCell aimed, out GridCell adjacent)
    {
        adjacent = default;
        if (Mathf.Abs(camera.forward.y) > 0.0348995f ||
            !TryStandingFloorCell(Character.localCharacter, out var standing, out _) ||
            aimed.Y != standing.Y + 1 ||
            Mathf.Abs(aimed.X - standing.X) + Mathf.Abs(aimed.Z - standing.Z) != 1) return false;
        adjacent = new GridCell(aimed.X, standing.Y, aimed.Z);
        return true;
    }

    bool TryAdjacentPavementCell(Transform camera, RaycastHit hit, GridCell aimedCell, out GridCell adjacent)
    {
        adjacent = default;
        // Requires a downward pitch within a fixed limit, and either no hit or a hit on level
        // static footing.
        if (camera.forward.y >= 0f || camera.forward.y < -.2588190451f ||
            (hit.collider != null && !IsLevelStaticFooting(hit))) return false;
        var character = Character.localCharacter;
        // The standing cell comes from a floor piece or, failing that, from level static terrain
        // under the head; level records which source was used.
        bool level = TryStandingFloorCell(character, out var standing, out var below);
        if (!level)
        {
            if (!IsLevelStaticFooting(below)) return false;
            Vector3 floorDelta = below.point - _session.Origin;
            standing = new GridCell(Mathf.FloorToInt(floorDelta.x / Cell),
                Mathf.RoundToInt(floorDelta.y / Level),
                Mathf.FloorToInt(floorDelta.z / Cell));
        }
        if (standing.Y != aimedCell.Y) return false;
        var forwardValue = PlacementMath.ViewRotation(camera.eulerAngles.y, manualTurns: 0);
        // Maps the snapped view rotation to a grid step: 0 is +Z, 1 is +X, 2 is -Z, and 3 is -X.
        var forward = forwardValue switch { 0 => Vector2Int.up, 1 => Vector2Int.right,
            2 => Vector2Int.down, _ => Vector2Int.left };
        int offsetX = aimedCell.X - standing.X, offsetZ = aimedCell.Z - standing.Z;
        // along is the offset's projection on the view direction and across its side component:
        // forward (0, 1) with offset (1, 2) gives along 2 and across 1.
        int along = offsetX * forward.x + offsetZ * forward.y;
        if (along < 2) return false;
        int across = offsetX * forward.y - offsetZ * forward.x;
        var aim = new Ray(camera.position, camera.forward);
        if (across != 0)
        {
            // A diagonal cell is allowed only on terrain, with a physical hit exactly two ahead
            // and one across, close in height to the ground below the player, and with the free
            // aim point inside that diagonal cell.
            if (level || hit.collider == null || along != 2 || Mathf.Abs(across) != 1 ||
                Mathf.Abs(hit.point.y - below.point.y) > 0.35f)
                return false;
            if (!BuildAimQuery.TryFreePoint(aim, character, _session.Reach, out var freePoint))
                return false;
            // Forward plus one across step; with forward (0, 1) and across 1 this is (X + 1, Z +
            // 1).
            var diagonal = new GridCell(standing.X + forward.x + across * forward.y, standing.Y,
                standing.Z + forward.y - across * forward.x);
            var relative = freePoint - _session.Origin;
            if (Mathf.FloorToInt(relative.x / Cell) != diagonal.X ||
                Mathf.FloorToInt(relative.z / Cell) != diagonal.Z)
                return false;
            adjacent = diagonal;
            return true;
        }
        // Straight ahead needs either a physical hit or a longer cast, of reach plus one cell,
        // that lands on level footing within 0.35 of the ground height below the player.
        if (hit.collider == null && !(BuildAimQuery.Physical(aim, character,
                _session.Reach + Cell, out var projected) && IsLevelStaticFooting(projected) &&
            Mathf.Abs(projected.point.y - below.point.y) <= 0.35f))
            return false;
        adjacent = new GridCell(standing.X + forward.x, standing.Y, standing.Z + forward.y);
        return true;
    }

    static bool IsLevelStaticFooting(RaycastHit hit)
    {
        // A hit counts only if it has a collider, a nearly flat normal, lies on a terrain layer
        // and BuildTerrainContact reports the collider as static footing.
        return hit.collider != null && hit.normal.y >= .999f &&
            (BuildSession.TerrainMask & (1 << hit.collider.gameObject.layer)) != 0 &&
            BuildTerrainContact.IsStaticFooting(hit.collider);
    }

    bool IsAdjacentRampOverFloor(BuildPiece ramp, int stepX, int stepZ)
    {
        var spec = ramp.Spec;
        // True when an intact, unedited ramp sits one step ahead of the floor the player stands
        // on, on the same layer, over a full floor that is not collapsing.
        if (ramp.IsCollapsePending || spec.EditCode != 0 ||
            spec.EditMask != BuildRules.FullMask(PieceKind.Ramp) ||
            !TryStandingFloorCell(Character.localCharacter, out var standing, out _)) return false;
        var origin = spec.Cell;
        if (origin != new GridCell(standing.X + stepX, standing.Y, standing.Z + stepZ)) return false;
        var floorSpec = new PieceSpec(origin, PieceKind.Floor, 0, spec.Material);
        return _session.World.TryGetPieceInSlot(floorSpec, out var floor) && !floor.IsCollapsePending &&
            floor.Spec.EditMask == BuildRules.FullMask(PieceKind.Floor);
    }

    bool TryStandingFloorCell(Character character, out GridCell cell, out RaycastHit below)
    {
        cell = default;
        below = default;
        // Casts 2.1 units down from the head and succeeds only on a floor piece that is not
        // collapsing. below is still filled whenever the cast hit, so callers can fall back to
        // terrain.
        if (character == null || !BuildAimQuery.Physical(new Ray(character.Head, Vector3.down), character, 2.1f, out below))
            return false;
        var tag = below.collider.GetComponentInParent<BuildPieceTag>();
        if (tag == null || !_session.World.Pieces.TryGetValue(tag.PieceId, out var piece) ||
            piece.Spec.Kind != PieceKind.Floor || piece.IsCollapsePending) return false;
        cell = piece.Spec.Cell;
        return true;
    }

    void ApplyPlacementPreview((PieceSpec Spec, bool Valid, string Reason) target)
    {
        (_candidate, _valid, _invalidReason) = target;
        // A null spec removes the preview.
        if (_candidate == null) { ClearPreview(); return; }
        var shape = (_candidate.Kind, _candidate.Rotation, _candidate.Material);
        // A preview of the same shape is moved and, only when validity changes, re-tinted instead
        // of rebuilt.
        if (_preview != null && shape == _previewShape)
        {
            var position = _session.Origin + PieceVisuals.CellPosition(_candidate.Cell);
            if (_preview.transform.position != position) _preview.transform.position = position;
            if (_previewValid != _valid) PieceVisuals.SetPreviewTint(_preview, _valid);
            _previewValid = _valid;
            return;
        }
        ClearPreview(); _previewShape = shape;
        _previewValid = _valid;
        // A new preview uses Id -1, the local owner and full health for the selected material.
        _preview = PieceVisuals.Create(new BuildPiece
        {
            Id = -1, OwnerId = _session.Network.LocalActor, Spec = _candidate,
            Health = BuildRules.MaxHealth(_material), MaxHealth = BuildRules.MaxHealth(_material)
        }, _session.Origin, true, _valid);
    }

    bool ValidatePlacementPreview(PieceSpec spec, out string reason)
    {
        int actor = _session.Network.LocalActor;
        // Terrain support is resolved only for empty slots, before the world rules are checked.
        if (!_session.World.IsPlacementSlotOccupied(spec)) _session.ResolveTerrainSupport(spec);
        // Checks run in order: world rules, range from the head, then physical clearance; the
        // first failure's reason is returned.
        if (!_session.World.CanPlace(actor, spec, out reason)) return false;
        var character = Character.localCharacter;
        if (character == null || !BuildAimQuery.PlacementInRange(
                spec, _session.Origin, _session.Reach, character.Head)) { reason = "Out of building range"; return false; }
        if (_session.PlacementClear(spec, actor, ignorePiece: 0)) return true;
        reason = _session.PlacementRejection;
        return false;
    }

    static System.Numerics.Vector3 Numerics(Vector3 vector) => new(vector.x, vector.y, vector.z);

    bool Aim(out RaycastHit hit, float reach)
    {
        hit = default;
        if (MainCamera.instance == null) return false;
        var camera = MainCamera.instance.transform;
        return BuildAimQuery.Physical(new Ray(camera.position, camera.forward), Character.localCharacter, reach, out hit);
    }

    internal int PhysicalTargetId()
    => PhysicalTargetId(out _);

    /// <summary>
    /// Returns 0 when nothing is hit within reach, the hit has no piece tag, or the tag belongs to
    /// a preview.
    /// </summary>
    internal int PhysicalTargetId(out RaycastHit hit)
    {
        if (!Aim(out hit, _session.Reach)) return 0;
        var tag = hit.collider.GetComponentInParent<BuildPieceTag>();
        return tag != null && !tag.Preview ? tag.PieceId : 0;
    }

    void TargetCommand(string op)
    {
        int id = PhysicalTargetId(out var hit);
        if (id == 0) { _session.Say($"Aim at a structure to {op}"); return; }
        // Both an aimed piece and a clear line to the hit point within reach are needed before the
        // command is sent.
        if (!BuildAimQuery.CanReachSolidPiece(
                Character.localCharacter, id, _session.Reach, hit.point))
        { _session.Say("Aim directly at a visible structure within reach"); return; }
        _session.Request(new BuildCommand { Op = op, PieceId = id, Point = hit.point });
    }

    internal bool TryBlueprintFloorEdit(Ray ray, RaycastHit reticleHit, out BuildPiece piece,
        out Vector3 anchor, bool refreshPlacement = false)
    {
        piece = null; anchor = default;
        var character = Character.localCharacter;
        // Lets an edit start on a floor under the reticle, but only in classic floor mode while
        // looking down.
        if (!Active || Editing || BuildBindings.SimpleBuildEnabled || _kind != PieceKind.Floor ||
            !_session.Initialized || character == null || ray.direction.y >= 0f) return false;
        var physicalCollider = reticleHit.collider;
        // A physical reticle hit must be level static terrain; anything else rejects the floor
        // fallback.
        if (physicalCollider != null && (reticleHit.normal.y < .999f ||
            (BuildSession.TerrainMask & (1 << physicalCollider.gameObject.layer)) == 0 ||
            !BuildTerrainContact.IsStaticFooting(physicalCollider))) return false;
        var target = _candidate;
        // With refreshPlacement the target is recomputed from the aim with no piece tag; otherwise
        // the current candidate is used.
        if (refreshPlacement)
        {
            // Terrain remains a valid parent target; only fall back to free space when the ray truly has no impact.
            var point = reticleHit.point;
            if (physicalCollider == null && !BuildAimQuery.TryFreePoint(ray, character, _session.Reach, out point))
                return false;
            target = ResolvePlacement(MainCamera.instance.transform, point, reticleHit, null,
                PieceKind.Floor, _rotation).Spec;
        }
        // The target must be an existing full floor that is not collapsing, is editable by the
        // local actor and is within edit distance.
        if (target?.Kind != PieceKind.Floor || !_session.World.TryGetPieceInSlot(target, out piece) ||
            piece.Spec.EditMask != BuildRules.FullMask(PieceKind.Floor) || piece.IsCollapsePending ||
            !_session.World.CanEdit(_session.Network.LocalActor, piece.Id, out _) ||
            !BuildAimQuery.WithinEditCancelDistance(piece.Spec, _session.Origin, character.Head)) return false;
        var floorCenter = _session.Origin + PieceVisuals.CellPosition(piece.Spec.Cell) +
            new Vector3(Cell * .5f, 0f, Cell * .5f);
        // A line from the head to the floor's centre must hit that same floor, and the hit becomes
        // the edit anchor.
        if (!BuildAimQuery.Physical(new Ray(character.Head, floorCenter - character.Head), character,
                _session.Reach, out var floorHit) ||
            floorHit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId != piece.Id)
        { piece = null; return false; }
        anchor = floorHit.point;
        return true;
    }

    void BeginEdit()
    {
        using var profile = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.Entry, true);
        if (MainCamera.instance == null) return;
        var camera = MainCamera.instance.transform;
        var ray = new Ray(camera.position, camera.forward);
        // Rejects in order: no target, out of reach or obstructed, then no permission.
        if (!TryGetEditTarget(ray, Character.localCharacter,
            out var piece, out var anchor, out bool floorFocus))
        { _session.Say($"Aim at a structure, then press {BuildBindings.Label("Fortnite_Edit")}"); return; }
        int id = piece.Id;
        if (!BuildAimQuery.CanEdit(piece.Spec, id, _session.Origin, _session.Reach,
                Character.localCharacter, anchor))
        { _session.Say("Structure is out of reach or obstructed"); return; }
        if (!_session.World.CanEdit(_session.Network.LocalActor, id, out var reason)) { _session.Say(reason); return; }
        bool simpleChosen = false;
        int simpleMask = 0, simpleCode = 0;
        // The simple-edit choice is taken before build mode is entered, from the same ray and
        // anchor.
        if (BuildBindings.SimpleEditEnabled)
            simpleChosen = TryChooseSimpleEdit(piece, ray, anchor, floorFocus,
                out simpleMask, out simpleCode);
        // Any hover preview's surface is ended before the edit's own surface begins.
        ClearSimpleEditPreview();
        bool enteringBuildTool = !Active;
        // Opening build mode can be refused by the tool slot, in which case the edit is dropped.
        if (!Active) { SetActive(true, openingEdit: true); if (!Active) return; }
        _exitBuildAfterEdit = enteringBuildTool;
        _editAnchor = anchor; _editScene = SceneManager.GetActiveScene().handle;
        _editingId = id;
        _editMask = piece.Spec.EditMask;
        _editKind = piece.Spec.Kind;
        // The baseline is captured before the surface begins, so later Inspect calls compare
        // against the piece as it was when the edit opened.
        _editCommit.Begin(piece);
        EditStatus = ""; _candidate = null;
        _editSurface.Begin(piece);
        using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.EnterCue, true))
            EditSoundFeedback.Enter();
        InputIsolation.Tick(Active, PickaxeEquipped, true); ClearPreview();
        // A simple-edit choice is shown and confirmed at once, without waiting for grid input.
        if (simpleChosen)
        {
            _editSurface.ShowSimpleSelection(simpleMask, simpleCode);
            _editMask = simpleMask;
            ConfirmEdit();
        }
    }

    bool RefreshEditAnchor()
    {
        // The anchor changes only when the camera ray logically hits the edited piece and the
        // piece is editable from that point; otherwise the previous anchor stays.
        if (MainCamera.instance == null || !Editing) return false;
        var camera = MainCamera.instance.transform;
        if (!BuildAimQuery.Logical(_session, new Ray(camera.position, camera.forward),
            Character.localCharacter, out var piece, out var point) || piece.Id != _editingId ||
            !BuildAimQuery.CanEdit(piece.Spec, _session.Origin, _session.Reach,
                Character.localCharacter, point, piece.Id)) return false;
        _editAnchor = point;
        return true;
    }

    void ConfirmEdit()
    {
        // Ignored while a commit is in flight.
        if (_editCommit.Pending) return;
        // Masks that BuildRules rejects for the piece kind keep the edit open with a message.
        if (!BuildRules.ValidMask(_editKind, _editMask))
        {
            EditStatus = "Keep at least one tile";
            _session.Say(EditStatus);
            return;
        }
        var target = _session.World.Pieces.TryGetValue(_editingId, out var piece) ? piece : null;
        // A piece that changed since the baseline cannot take this edit, so the grid closes.
        if (_editCommit.Inspect(target) != EditViewState.Unchanged)
        {
            CancelEdit(); _session.Say("The structure changed; reopen its edit grid"); return;
        }
        var editedSpec = piece.Spec.Copy();
        editedSpec.EditMask = _editMask; editedSpec.EditCode = _editSurface.EditCode;
        // A mask and code pair with no matching building asset is refused.
        if (!SourceBuildingAssets.TryResolve(editedSpec, out var asset))
        {
            EditStatus = "Invalid edit; reset the selection"; _session.Say(EditStatus); return;
        }
        RefreshEditAnchor();
        if (!BuildAimQuery.CanEdit(piece.Spec, _session.Origin, _session.Reach,
            Character.localCharacter, _editAnchor, piece.Id))
        {
            EditStatus = "Structure is out of reach or obstructed"; _session.Say(EditStatus); return;
        }
        // The baseline and geometry version travel with the request, so the receiver can detect
        // stale edits.
        var command = _session.CreateEditRequest(_editingId, _editCommit.Baseline,
            _editCommit.GeometryVersion, _editMask, _editSurface.EditCode, _editAnchor);
        // Submit can refuse the request, and then nothing is sent.
        if (!_editCommit.Submit(command.RequestId, command.Mask, command.EditCode,
                Time.realtimeSinceStartupAsDouble)) return;
        EditStatus = "Confirming edit..."; _session.Say(EditStatus);
        // When sending fails and this request is still the tracked one, the commit is cleared so
        // the player can retry.
        if (!_session.Request(command) && _editCommit.MatchesReply(command.RequestId,
                command.PieceId)) { _editCommit.Finish(); EditStatus = "Could not send the edit. Try again."; _session.Say(EditStatus); }
    }

    void OnEditResult(BuildEditResult result)
    {
        // Replies that do not match the tracked request are ignored.
        if (!Editing || !_editCommit.MatchesReply(result.RequestId, result.PieceId)) return;
        _editCommit.Finish();
        if (result.Accepted)
        {
            CancelEdit(); ToolPoseRig.NotifyEditConfirmed();
            _session.Say("Edit confirmed"); return;
        }
        // A stale reply closes the edit and requests a resync; any other rejection keeps the grid
        // open with the reason.
        if (result.Stale)
        {
            CancelEdit(); _session.RequestEditResync();
            _session.Say(result.Reason ?? "The structure changed; reopen its edit grid"); return;
        }
        EditStatus = result.Reason ?? "The edit could not be applied. Try again.";
        _session.Say(EditStatus);
    }

    void OnEditContextChanged(string reason)
    {
        // Placement tracking and the candidate are reset on every context change; the edit is
        // cancelled only if one is open or a commit is in flight.
        _placementInput.Reset(); _simpleWallInput.Reset(); _candidate = null;
        if (!Editing && !_editCommit.Pending) return;
        CancelEdit(); _session.Say(reason);
    }

    public void CancelEdit(bool restoreTool = true, bool userCancelled = false)
    {
        // Commit state, status and the exit flag are cleared even when no edit is open, so a later
        // edit does not inherit them.
        ClearSimpleEditPreview();
        _editCommit.Clear(); EditStatus = "";
        bool exitBuild = _exitBuildAfterEdit;
        _exitBuildAfterEdit = false;
        if (!Editing) return;
        if (userCancelled) EditSoundFeedback.Cancel();
        _editingId = 0; _candidate = null;
        bool simpleBuild = BuildBindings.SimpleBuildEnabled;
        // Place bindings are suppressed until release only when the held key is also an edit
        // control, so the press that ended the edit does not also place a piece.
        _placementInput.SuppressUntilRelease(HeldPlaceSharesEditControl(
            simpleBuild ? "Fortnite_SimpleTraversal" : "Fortnite_Place"));
        _simpleWallInput.SuppressUntilRelease(simpleBuild &&
            HeldPlaceSharesEditControl("Fortnite_SimpleWall"));
        _editSurface.End();
        // Build mode closes only when the tool should be restored and the edit itself opened build
        // mode.
        if (restoreTool && exitBuild && Active) SetActive(false);
        InputIsolation.Tick(Active, PickaxeEquipped, false);
    }

    static bool HeldPlaceSharesEditControl(string action)
    {
        // True only while the place action is pressed and its active control is one of the
        // controls of any edit action, compared by reference.
        var placeAction = BuildBindings.GetAction(action);
        if (placeAction == null || !placeAction.IsPressed() || placeAction.activeControl == null)
            return false;
        foreach (string editAction in new[]
        {
            "Fortnite_EditSelect", "Fortnite_ConfirmEdit", "Fortnite_ResetEdit",
            "Fortnite_CancelEdit", "Fortnite_Edit"
        })
        {
            var candidate = BuildBindings.GetAction(editAction);
            if (candidate != null)
                foreach (var control in candidate.controls)
                    if (ReferenceEquals(control, placeAction.activeControl)) return true;
        }
        return false;
    }

    void ClearPreview()
    {
        // Deactivated first because Object.Destroy takes effect only at the end of the frame.
        if (_preview != null) { _preview.SetActive(false); Object.Destroy(_preview); }
        _preview = null;
    }

    public void Dispose()
    {
        // Unhooks the session events, cancels the edit and leaves build mode so tool restoring
        // runs, then disposes the helpers and releases the camera and input isolation.
        _session.EditResultReceived -= OnEditResult;
        _session.EditContextChanged -= OnEditContextChanged;
        _session.PlacementResultReceived -= OnPlacementResult;
        CancelEdit(); SetActive(false); _editSurface.Dispose();
        _pickaxe.Dispose(); _blueprint.Dispose();
        _hud.Dispose(); _toolSlot.Restore();
        ToolCameraRig.Release(); InputIsolation.Release(); ClearPreview();
    }

    public void Suppress(CharacterInput input) => InputIsolation.Suppress(input);
    internal (int Id, int Mask, int Code) SimpleEditPreviewState =>
        (_simpleEditPreview.Id, _simpleEditPreview.Mask, _simpleEditPreview.Code);

    bool TryGetEditTarget(Ray ray, Character character, out BuildPiece piece, out Vector3 anchor,
        out bool floorFocus)
    {
        // The return value is ignored; on a miss reticleHit stays default with a null collider,
        // which the floor fallback treats as open air.
        BuildAimQuery.Physical(ray, character, _session.Reach, out var reticleHit);
        floorFocus = false;
        // A logical piece hit wins; floorFocus is true only when the blueprint floor fallback
        // supplied the piece.
        if (BuildAimQuery.Logical(_session, ray, character, out piece, out anchor, reticleHit))
            return true;
        floorFocus = TryBlueprintFloorEdit(ray, reticleHit, out piece, out anchor, true);
        return floorFocus;
    }

    bool TryChooseSimpleEdit(BuildPiece piece, Ray ray, Vector3 anchor, bool floorFocus,
        out int mask, out int code)
    {
        mask = code = 0;
        var spec = piece.Spec;
        var baseOrigin = _session.Origin + PieceVisuals.CellPosition(spec.Cell);
        var point = anchor;
        // For a floor chosen by fallback, the point becomes the ray's crossing of the piece's base
        // plane instead of the anchor.
        if (floorFocus)
        {
            var plane = new Plane(Vector3.up, baseOrigin);
            if (!plane.Raycast(ray, out float enter)) return false;
            point = ray.GetPoint(enter);
        }
        float cell = Cell;
        var center = new Vector3(cell * .5f, 0f, cell * .5f);
        // Undoes the piece rotation about the cell centre and normalises by Cell and Level: local
        // (2.56, 1.92, 1.28) is passed as (0.5, 0.5, 0.25).
        var local = Quaternion.Euler(0f, -spec.Rotation * 90f, 0f) *
            (point - baseOrigin - center) + center;
        return SimpleEditSelection.TrySelect(spec, local.x / cell, local.y / Level,
            local.z / cell, out mask, out code);
    }

    void UpdateSimpleEditPreview()
    {
        var camera = MainCamera.instance;
        // The preview appears only with simple edit on, no edit open, an initialised non-empty
        // world, a camera, focus and a ready player; otherwise it is cleared.
        if (!BuildBindings.SimpleEditEnabled || Editing || !_session.Initialized ||
            _session.World.Pieces.Count == 0 || camera == null || !Application.isFocused ||
            !PlayerReady()) { ClearSimpleEditPreview(); return; }
        var character = Character.localCharacter;
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        if (!TryGetEditTarget(ray, character, out var piece, out var anchor, out bool floorFocus) ||
            !_session.World.CanEdit(_session.Network.LocalActor, piece.Id, out _) ||
            !BuildAimQuery.CanEdit(piece.Spec, piece.Id, _session.Origin, _session.Reach,
                character, anchor) || !TryChooseSimpleEdit(piece, ray, anchor, floorFocus,
                out int mask, out int code)) { ClearSimpleEditPreview(); return; }
        // The surface is rebuilt, without hiding the real piece, only when the aimed piece or its
        // geometry version changes; otherwise only the selection is updated.
        if (_simpleEditPreview.Id != piece.Id ||
            _simpleEditPreview.Version != piece.GeometryVersion)
            _editSurface.Begin(piece, hideSource: false);
        _editSurface.ShowSimpleSelection(mask, code);
        _simpleEditPreview = (piece.Id, piece.GeometryVersion, mask, code);
    }

    void ClearSimpleEditPreview()
    {
        // Returns early when no preview is shown, so calls from BeginEdit and CancelEdit leave the
        // edit surface alone.
        if (_simpleEditPreview.Id == 0) return;
        _simpleEditPreview = default;
        _editSurface.End();
    }
}
