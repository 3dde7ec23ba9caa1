/*
 * Shows an editable grid of translucent tiles over one build piece and lets the player toggle its
 * cells by aiming the camera and dragging. Begin copies the piece, hides the piece's own
 * renderers, builds or reuses a grid for its kind, and places that grid at the piece's cell with
 * its quarter-turn rotation. Tick is then called each frame: it finds the hovered cell, paints
 * cells or feeds the stair gesture for ramps, recolours the tiles and may raise ConfirmRequested.
 * Rays are moved into grid-local space, intersected by EditGridProjection and checked for reach
 * and occlusion. End restores the hidden renderers and hides the grid, and Dispose also destroys
 * the generated meshes and materials.
 */
using System;
using System.Collections.Generic;
using PeakFortnite.Core;
using Shader = UnityEngine.Shader;
using UnityEngine;
using UnityEngine.Pool;

namespace PeakFortnite.Runtime;

/// <summary>Rotated modular grids controlled through the player's view ray.</summary>
public sealed class EditSurface : IDisposable
{
    /// <summary>
    /// Property IDs are looked up once, so RefreshColors can set both colour names on the fallback
    /// block without string lookups.
    /// </summary>
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    static readonly int ColorProperty = Shader.PropertyToID("_Color");
    readonly BuildSession _session;
    /// <summary>
    /// _meshes, _tiles and _outlines are filled together by CreateTile in row-major order, so index
    /// i in each list is cell i and bit 1 &lt;&lt; i of Mask.
    /// </summary>
    readonly List<Mesh> _meshes = [];
    readonly List<MeshRenderer> _tiles = [];
    readonly List<LineRenderer> _outlines = [];
    /// <summary>
    /// One property block is reused for every tile and outline, and it is cleared before each
    /// fallback or outline write.
    /// </summary>
    readonly MaterialPropertyBlock _block = new();
    readonly SourceEditMaterial _sourceEditMaterial = new();
    /// <summary>
    /// A copy made in Begin, so changes to Mask and EditCode leave the session's own piece
    /// untouched.
    /// </summary>
    BuildPiece _piece;
    PieceSpec _spec;
    GameObject _root;
    Transform _surface;          // one shared parent keeps each wall/floor/ramp/roof as one object
    Material _tileMaterial;
    Material _lineMaterial;
    /// <summary>
    /// True when SourceEditMaterial supplied the tile material; this picks which property-block
    /// path RefreshColors uses.
    /// </summary>
    bool _usingSourceMaterial;
    bool _usingSourceLines;
    /// <summary>
    /// World position of the piece's cell corner; adding _pivot gives the grid centre that the
    /// rotation turns about.
    /// </summary>
    Vector3 _base;
    /// <summary>
    /// Centre of a 5.12 by 5.12 footprint. Tile vertices and ray mapping are taken relative to it,
    /// so a quarter turn keeps the grid on its own cell.
    /// </summary>
    readonly Vector3 _pivot = new(2.56f, 0, 2.56f);
    /// <summary>
    /// Kind the current tiles were built for; EnsureGrid rebuilds only when a different kind is
    /// requested.
    /// </summary>
    PieceKind _gridKind;
    Quaternion _rotation, _inverse;
    /// <summary>
    /// _waitingForRelease blocks painting until select is released, so a press carried over from
    /// entering edit mode or from a reset does not paint.
    /// </summary>
    bool _dragging, _paintSolid, _dragChanged, _waitingForRelease;
    /// <summary>
    /// _lastPaintCell is -1 when the stroke has no previous sample. The _shown fields cache what
    /// RefreshColors last drew; hover starts at -2 because -1 is a real "nothing hovered" value, so
    /// the first refresh always redraws.
    /// </summary>
    int _lastPaintCell = -1, _shownMask = -1, _shownHover = -2, _shownCode = -1;
    StairEditGesture _stairGesture = new();
    Vector3 _hoverPoint;
    LineRenderer _routeLine, _arrowHead;
    /// <summary>
    /// Maps each hidden renderer to the forceRenderingOff value End must restore.
    /// </summary>
    readonly Dictionary<Renderer, bool> _hiddenSource = new();
    /// <summary>
    /// Scratch list, so destroyed renderers can be removed from _hiddenSource after its keys have
    /// been enumerated rather than during enumeration.
    /// </summary>
    readonly List<Renderer> _discardedRenderers = [];
    readonly List<Transform> _visibilityRoots = [];
    /// <summary>
    /// +1 when the camera is on the outer side of the piece and -1 otherwise; only Describe reads
    /// it.
    /// </summary>
    float _wallSide = -1f;
    bool _disposed;

    public EditSurface(BuildSession session) => _session = session ?? throw new ArgumentNullException(nameof(session));
    public bool Active { get; private set; }
    public int Mask { get; private set; }
    public int EditCode { get; private set; }
    public bool ConfirmRequested { get; private set; }

    /// <summary>Creates the mesh/material assets ahead of entering edit mode.</summary>
    internal void PrepareAssets()
    {
        // Material assets are ensured even while active. Outside an edit, a wall grid is built and
        // drawn with the full wall mask and no hover, so later calls find it ready.
        _sourceEditMaterial.EnsureAssets();
        if (Active)
        {
            return;
        }

        EnsureGrid(PieceKind.Wall);
        RefreshColors(BuildRules.FullMask(PieceKind.Wall), -1, 0);
    }
    public int HoveredCell { get; private set; } = -1;

    public void Begin(BuildPiece piece) => Begin(piece, true);

    internal void Begin(BuildPiece piece, bool hideSource)
    {
        // The profile sample covers all of Begin, including grid creation.
        using var _ = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridCreate, true);
        if (_disposed) throw new ObjectDisposedException(nameof(EditSurface));
        if (piece == null || piece.Spec == null) throw new ArgumentNullException(nameof(piece));
        // End runs first, so a second Begin without an End still restores the previous piece's
        // renderers and clears its stroke state.
        End(); _piece = piece.Copy(); _spec = _piece.Spec; Mask = _spec.EditMask; EditCode = _spec.EditCode;
        // A ramp with no stored code starts the gesture from the same fixed code that ResetMask
        // uses; every other piece starts from its stored code.
        _stairGesture.Load(EditCode == 0 && _spec.Kind == PieceKind.Ramp ? 1161 : EditCode);
        if (hideSource) HideCurrentSource();
        _base = _session.Origin + PieceVisuals.CellPosition(_spec.Cell);
        // Rotation counts quarter turns about Y, so a value of 1 gives 90 degrees. The inverse is
        // kept for mapping rays on every frame.
        _rotation = Quaternion.Euler(0, _spec.Rotation * 90, 0); _inverse = Quaternion.Inverse(_rotation);
        // Any failure while placing the grid ends the edit, which restores the hidden renderers
        // before the exception is rethrown.
        try
        {
            // EnsureGrid keeps the existing tiles when the kind matches, so only the name changes
            // between pieces of the same kind.
            EnsureGrid(_spec.Kind); _root.name = "Original edit grid " + piece.Id;
            // The root sits at base plus pivot and the tiles are built centred on the pivot, so
            // the rotation turns the grid about its own centre.
            _root.transform.SetPositionAndRotation(_base + _pivot, _rotation); SetVisibleLayer();
            // If select is already held when editing starts, painting waits until it is released.
            _waitingForRelease = BuildBindings.Held("Fortnite_EditSelect");
            _dragging = false; _dragChanged = false; _lastPaintCell = -1; HoveredCell = -1; ConfirmRequested = false;
            // For ramps the shown code is invalidated, so tiles and route redraw even when the
            // mask equals what was drawn last.
            if (_spec.Kind == PieceKind.Ramp) _shownCode = -1;
            // The surface side is chosen before the first colouring, so tiles appear on the side
            // the camera is on.
            Active = true; UpdateSurfaceSide();
            using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridColors, true)) RefreshColors();
            using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridActivate, true)) _root.SetActive(true);
        }
        catch { End(); throw; }
    }

    /// <summary>
    /// Passing true confirms only when a drag that changed something is released, never on reset.
    /// </summary>
    public void Tick(bool canAct, bool confirmOnRelease = true)
        => Tick(canAct, confirmOnRelease ? AutoConfirmEdits.Edit : AutoConfirmEdits.None);

    internal void Tick(bool canAct, AutoConfirmEdits confirmation)
    {
        // ConfirmRequested stays true only for the single Tick that raised it.
        ConfirmRequested = false;
        if (!Active || _disposed) return;
        // Keep hiding the current instance for the complete edit lifetime.
        HideCurrentSource();
        // The side is re-evaluated each frame, so the overlay moves as the camera crosses the
        // piece.
        UpdateSurfaceSide();
        var selectHeld = BuildBindings.Held("Fortnite_EditSelect");
        // Without permission to act or without a camera, stroke state is cleared.
        // _waitingForRelease copies the held state, so a press that is still down resumes only
        // after a release.
        if (!canAct || MainCamera.instance == null)
        {
            HoveredCell = -1; _dragging = false; _dragChanged = false; _lastPaintCell = -1;
            _waitingForRelease = selectHeld;
            RefreshColors(); return;
        }

        // Reset restores the full mask. With the Reset flag, confirmation is requested only if the
        // result differs from the piece's stored mask or code, and that frame ends at once.
        if (BuildBindings.Pressed("Fortnite_ResetEdit"))
        {
            ResetMask(); _waitingForRelease = selectHeld;
            ConfirmRequested = (confirmation & AutoConfirmEdits.Reset) != 0
                && (Mask != _spec.EditMask || EditCode != _spec.EditCode);
            if (ConfirmRequested) return;
        }

        // Hover follows the camera's forward ray, while TryMapRay also tests the line from the
        // character's head.
        Transform cameraTransform = MainCamera.instance.transform;
        Ray cameraRay = new(cameraTransform.position, cameraTransform.forward);
        using (new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridHover, true))
            HoveredCell = TryMapRay(cameraRay, true, out int hovered, out _hoverPoint) ? hovered : -1;

        // While waiting for release, hover still updates and is drawn, but nothing is painted.
        if (_waitingForRelease)
        {
            if (!selectHeld) _waitingForRelease = false;
            RefreshColors();
            return;
        }

        // A stroke starts on a press over a cell. The paint mode is the opposite of that cell's
        // bit and holds for the whole drag: with Mask 0b101 and hover on cell 1, the bit is 0, so
        // the drag fills cells.
        if (!_dragging && BuildBindings.Pressed("Fortnite_EditSelect") && HoveredCell >= 0)
        {
            _dragging = true; _dragChanged = false;
            _paintSolid = ((Mask >> HoveredCell) & 1) == 0;
            if (_spec.Kind == PieceKind.Ramp)
            {
                // Ramps use the gesture instead of painting. The grid-local hit point is divided
                // by 5.12, so the footprint spans 0 to 1 on each axis.
                _stairGesture.Begin(_hoverPoint.x / 5.12f,
                    _hoverPoint.z / 5.12f);
                UpdateStairSelection();
            }
            _lastPaintCell = -1;
        }
        if (_dragging && selectHeld)
        {
            // Leaving the grid breaks the stroke, so re-entering paints the new cell without
            // filling the gap between.
            if (HoveredCell < 0) _lastPaintCell = -1;
            else if (_spec.Kind == PieceKind.Ramp)
            {
                if (_stairGesture.Visit(_hoverPoint.x / 5.12f,
                    _hoverPoint.z / 5.12f)) UpdateStairSelection();
            }
            else
            {
                // PaintStroke also fills the cells between the last and current samples, so a fast
                // sweep does not skip cells.
                PaintStroke(_lastPaintCell, HoveredCell, cameraRay.origin);
                _lastPaintCell = HoveredCell;
            }
        }
        if (_dragging && !selectHeld)
        {
            // Release ends the stroke; confirmation needs the Edit flag and a stroke that changed
            // the mask or the stair selection.
            ConfirmRequested = (confirmation & AutoConfirmEdits.Edit) != 0 && _dragChanged;
            _dragging = false; _dragChanged = false; _lastPaintCell = -1;
        }
        RefreshColors();
    }

    /// <summary>
    /// Public lookups always include the reach and occlusion checks.
    /// </summary>
    public bool TryGetCell(Ray worldRay, out int cell)
        => TryMapRay(worldRay, true, out cell);

    /// <summary>
    /// A head override skips the local character; BuildAimQuery then receives a null character.
    /// </summary>
    internal bool TryGetCell(Ray worldRay, Vector3 head, out int cell)
        => TryMapRay(worldRay, true, out cell, out _, head);

    bool TryMapRay(Ray worldRay, bool checkOcclusion, out int cell)
        => TryMapRay(worldRay, checkOcclusion, out cell, out _);

    /// <summary>
    /// Gives the hit cell and its grid-local point. It fails on non-finite rays, directions too
    /// short to normalise, hits nearer than 0.01, and, with occlusion on, hits out of reach or
    /// blocked.
    /// </summary>
    bool TryMapRay(Ray worldRay, bool checkOcclusion, out int cell, out Vector3 point,
        Vector3? headOverride = null)
    {
        point = default;
        cell = -1;
        if (!Active || _spec == null || !Finite(worldRay.origin) || !Finite(worldRay.direction)
            || worldRay.direction.sqrMagnitude < 1e-5f) return false;
        Vector3 direction = worldRay.direction.normalized;
        // The world ray is moved into grid-local space: shifted so the pivot is the origin,
        // un-rotated, then shifted back by the pivot, which matches the frame the tile corners
        // were built in.
        var local = new Ray(_inverse * (worldRay.origin - _base - _pivot) + _pivot, _inverse * direction);
        if (!Intersect(local, out point, out float distance, out cell) || distance < 0.01f) return false;
        if (checkOcclusion)
        {
            var character = headOverride.HasValue ? null : Character.localCharacter;
            if (!headOverride.HasValue && character == null) return false;

            Vector3 head = headOverride ?? character.Head;
            // The local hit is turned back into world space for the reach and head-line tests.
            Vector3 targetPoint = _base + _pivot + _rotation * (point - _pivot);
            Vector3 fromHead = targetPoint - head;
            float targetDistance = fromHead.magnitude;
            // The hit is rejected beyond reach plus 0.25, when the camera line is blocked before
            // the hit, or when the head-to-target line is blocked. A zero head distance skips that
            // last query, which would otherwise divide by zero.
            if (!Finite(head) || !Finite(targetPoint) || float.IsNaN(targetDistance)
                || float.IsInfinity(targetDistance) || targetDistance > _session.Reach + 0.25f
                || !BuildAimQuery.Clear(new(worldRay.origin, direction), distance, character, _piece.Id)
                || targetDistance > 1e-6f
                && !BuildAimQuery.Clear(new(head, fromHead / targetDistance), targetDistance, character, _piece.Id))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Casts a ray at each cell centre from 2 units on either side along the surface normal,
    /// without occlusion, and throws on the first mismatch. It returns 18 checks for a wall (9
    /// cells times 2 sides) and 8 for the 2 by 2 kinds.
    /// </summary>
    public int ValidateViewMapping()
    {
        if (!Active || _spec == null) throw new InvalidOperationException("Begin an edit surface before validating mappings.");
        // Walls use a 3 by 3 grid, and every other kind uses 2 by 2.
        int n = _spec.Kind == PieceKind.Wall ? 3 : 2, checks = 0;
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++)
        {
            int expected = c + r * n; var point = CellCenter(expected, n);
            Vector3 normal = _spec.Kind == PieceKind.Wall ? Vector3.forward : Vector3.up;
            normal = _rotation * normal;
            for (int side = -1; side <= 1; side += 2)
            {
                var ray = new Ray(point + normal * (2f * side), -normal * side);
                if (!TryMapRay(ray, false, out int actual) || actual != expected)
                    throw new InvalidOperationException("Edit viewpoint mapping failed: kind=" + _spec.Kind + " rotation=" + _spec.Rotation + " side=" + side + " expected=" + expected + " actual=" + actual);
                checks++;
            }
        }
        return checks;
    }

    Vector3 CellCenter(int cell, int n)
    {
        bool wall = _spec.Kind == PieceKind.Wall;
        // For a wall, n is 3, so cells are about 1.707 wide and 1.28 high; cell 5 is column 2, row
        // 1, so its centre is at about (4.267, 1.92).
        float width = 5.12f / n;
        float height = (wall ? 3.84f : 5.12f) / n;
        float px = (cell % n + .5f) * width, py = (cell / n + .5f) * height;
        // Non-wall cells lie on the XZ plane at y 0. The surface's current offset is added, so the
        // centre lands on the displaced overlay.
        Vector3 local = wall ? new Vector3(px, py, 0) : SurfacePoint(px, py);
        return _base + _pivot + _rotation * (local - _pivot + _surface.localPosition);
    }

    bool Intersect(Ray ray, out Vector3 point, out float distance, out int cell)
    {
        // EditGridProjection works in System.Numerics vectors, so values are converted in and out.
        var origin = new System.Numerics.Vector3(ray.origin.x, ray.origin.y, ray.origin.z);
        var direction = new System.Numerics.Vector3(ray.direction.x, ray.direction.y, ray.direction.z);
        // Before a grid exists, the offset falls back to zero.
        Vector3 offset = _surface != null ? _surface.localPosition : Vector3.zero;
        var surfaceOffset = new System.Numerics.Vector3(offset.x, offset.y, offset.z);
        bool hit = EditGridProjection.Intersect(_spec.Kind, 5.12f,
            3.84f, origin, direction, surfaceOffset,
            out System.Numerics.Vector3 hitPoint, out distance, out cell);
        point = new Vector3(hitPoint.X, hitPoint.Y, hitPoint.Z);
        return hit;
    }

    /// <summary>
    /// Walks grid cells from the previous sample to the current one with a Bresenham-style error
    /// term. From 0 to 8 on a 3 by 3 grid, it steps diagonally through cell 4 and then paints 8.
    /// </summary>
    void PaintStroke(int from, int to, Vector3 cameraPosition)
    {
        int n = _spec.Kind == PieceKind.Wall ? 3 : 2;
        // With no previous sample, only the target is painted.
        if (from < 0) { Paint(to); return; }
        int x0 = from % n, y0 = from / n, x1 = to % n, y1 = to / n;
        int absX = Math.Abs(x1 - x0), stepX = x0 < x1 ? 1 : -1;
        int negAbsY = -Math.Abs(y1 - y0), stepY = y0 < y1 ? 1 : -1;
        // Error term with a positive x span and a negative y span. Each iteration steps x, y or
        // both, and reaches the target in at most the larger span's steps.
        int difference = absX + negAbsY;
        while (true)
        {
            int cell = x0 + y0 * n;
            // The walk stops at the target; the start cell is skipped because it was painted on
            // the earlier frame.
            if (cell == to) { Paint(to); return; }
            if (cell != from)
            {
                // Re-project intermediate samples because a moving camera changes the
                // mesh silhouette.
                var ray = new Ray(cameraPosition, CellCenter(cell, n) - cameraPosition);
                // An intermediate cell is painted only if the ray from the current camera position
                // toward its centre maps back to it, with occlusion included.
                if (TryGetCell(ray, out int projected) && projected == cell) Paint(cell);
            }
            int doubled = difference * 2;
            if (doubled >= negAbsY) { difference += negAbsY; x0 += stepX; }
            if (doubled <= absX) { difference += absX; y0 += stepY; }
        }
    }

    void Paint(int cell)
    {
        // Sets or clears one bit. Only a real change marks the stroke and plays the sound, so
        // repeated passes over a cell are silent.
        int updated = _paintSolid ? Mask | (1 << cell) : Mask & ~(1 << cell);
        if (updated != Mask) { Mask = updated; _dragChanged = true; EditSoundFeedback.CellChanged(); }
    }

    internal void ShowSimpleSelection(int mask, int code)
    {
        // Sets mask and code directly for display, bypassing painting and the stair gesture.
        Mask = mask; EditCode = code; UpdateSurfaceSide(); RefreshColors();
    }

    public void ResetMask()
    {
        // The stair gesture returns to the fixed default code for ramps and to zero otherwise.
        // Confirmation is left to Tick.
        if (!Active || _spec == null) return;
        Mask = BuildRules.FullMask(_spec.Kind);
        EditCode = 0;
        _stairGesture.Load(_spec.Kind == PieceKind.Ramp
            ? 1161 : 0);
        _dragging = false; _dragChanged = false; _lastPaintCell = -1; ConfirmRequested = false; RefreshColors();
    }

    void EnsureGrid(PieceKind kind)
    {
        // Tiles are built once per kind; a rebuild first destroys the old tiles, meshes and
        // materials.
        if (_root != null && _gridKind == kind) return;
        using var _ = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridBuild, true);
        DestroyGrid();
        try
        {
            // The root is created inactive and kept across scene loads; Begin activates it.
            _root = new GameObject("Original edit grid"); _root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var surface = new GameObject("Noncolliding edit overlay tiles");
            surface.transform.SetParent(_root.transform, false);
            _surface = surface.transform;
            // Each material comes from SourceEditMaterial when possible and otherwise from a
            // generated transparent material, with the same queue value either way.
            _usingSourceMaterial = _sourceEditMaterial.TryCreateMaterial(
                3020, out _tileMaterial);
            if (!_usingSourceMaterial) _tileMaterial = MakeMaterial(
                "Source-color edit fallback; missing RGB bundle", 3020);
            _usingSourceLines = _sourceEditMaterial.TryCreateMaterial(
                3021, out _lineMaterial);
            if (_usingSourceLines)
            {
                // The source outline material defaults to white at full opacity, and RefreshColors
                // overrides both per outline.
                _lineMaterial.name = "Source shader edit outlines; generated white route";
                _lineMaterial.SetVector("_SelectionColor", Vector4.one);
                _lineMaterial.SetFloat("_OverlayOpacity", 1);
            }
            else
            {
                _lineMaterial = MakeMaterial("Original edit grid outlines", 3021);
            }
            int n = kind == PieceKind.Wall ? 3 : 2;
            // Row-major creation keeps tile list indices equal to cell indices.
            for (int row = 0; row < n; row++) for (int col = 0; col < n; col++) CreateTile(kind, col, row, n);
            // Ramps also get a route line and an arrowhead for the stair gesture.
            if (kind == PieceKind.Ramp)
            {
                _routeLine = MakeRouteLine("Stair direction path");
                _arrowHead = MakeRouteLine("Stair direction arrow");
            }
            _gridKind = kind;
        }
        catch
        {
            // A partly built grid is destroyed, so the next call starts again from nothing.
            DestroyGrid(); throw;
        }
    }

    void CreateTile(PieceKind kind, int col, int row, int n)
    {
        // For a floor, n is 2, so column 1 spans x from 2.56 to 5.12.
        float minimumX = col * 5.12f / n, maximumX = (col + 1) * 5.12f / n;
        float height = kind == PieceKind.Wall ? 3.84f : 5.12f;
        float minimumV = row * height / n, maximumV = (row + 1) * height / n;
        // Corners run (min,min), (min,max), (max,max), (max,min); the same order serves the two
        // mesh triangles and the closed outline.
        Vector3[] corners = kind == PieceKind.Wall
            ? new Vector3[] {
                new(minimumX,minimumV,0), new(minimumX,maximumV,0),
                new(maximumX,maximumV,0), new(maximumX,minimumV,0) }
            : new Vector3[] {
                SurfacePoint(minimumX,minimumV), SurfacePoint(minimumX,maximumV),
                SurfacePoint(maximumX,maximumV), SurfacePoint(maximumX,minimumV) };
        var centered = new Vector3[corners.Length];
        // Vertices are taken relative to the pivot, so the root's rotation turns the tiles about
        // the grid centre.
        for (int i = 0; i < corners.Length; i++) centered[i] = corners[i] - _pivot;
        // Roof tiles off the diagonal (col != row) are split along the corner 1 to corner 3
        // diagonal instead of corner 0 to corner 2.
        int[] triangles = kind == PieceKind.Roof && col != row
            ? new[] { 0,1,3,3,1,2 }
            : new[] { 0,1,2,0,2,3 };
        var uvs = new Vector2[] { new(0,0), new(0,1), new(1,1), new(1,0) };
        var mesh = new Mesh {
            name = "Original edit tile " + (col + row * n),
            vertices = centered, triangles = triangles, uv = uvs
        };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        _meshes.Add(mesh);

        // No collider is added; hits come from the projection math, not from physics.
        var tile = new GameObject("Physical edit cell " + (col + row * n));
        tile.transform.SetParent(_surface, false);
        tile.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = tile.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _tileMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        _tiles.Add(renderer);

        var outline = new GameObject("White physical cell outline");
        outline.transform.SetParent(_surface, false);
        var line = outline.AddComponent<LineRenderer>();
        line.sharedMaterial = _lineMaterial;
        // Local space makes the outline follow the root's rotation, and loop closes the quad.
        line.useWorldSpace = false; line.loop = true; line.positionCount = centered.Length;
        line.SetPositions(centered); line.widthMultiplier = 0.018f; line.numCornerVertices = 2;
        line.numCapVertices = 0; line.alignment = LineAlignment.View;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        _outlines.Add(line);
    }

    Vector3 SurfacePoint(float x, float z)
        => new(x, 0f, z);

    void UpdateStairSelection()
    {
        // The stroke is marked changed on every call, so even a press on a ramp can confirm on
        // release. The sound plays only when the mask or code actually differs.
        bool visualChanged = Mask != _stairGesture.Mask || EditCode != _stairGesture.Code;
        Mask = _stairGesture.Mask;
        EditCode = _stairGesture.Code;
        _dragChanged = true;
        if (visualChanged) EditSoundFeedback.CellChanged();
    }

    LineRenderer MakeRouteLine(string name)
    {
        var node = new GameObject(name);
        node.transform.SetParent(_surface, false);
        var line = node.AddComponent<LineRenderer>();
        line.sharedMaterial = _lineMaterial;
        line.useWorldSpace = false;
        // Wider than cell outlines, with rounded corners and caps, so the route stands out.
        line.widthMultiplier = 0.07f;
        line.numCornerVertices = 3;
        line.numCapVertices = 3;
        line.startColor = line.endColor = Color.white;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    /// <summary>
    /// Average centre of the occupied cells in a 2 by 2 step mask, lifted 0.025 and taken relative
    /// to the pivot. Mask 0b0011 gives (0, .025, -1.28); an empty mask gives the zero vector.
    /// </summary>
    Vector3 StepCenter(int mask)
    {
        var sum = Vector3.zero; int occupied = 0;
        for (int cell = 0; cell < 4; cell++)
        {
            if ((mask & (1 << cell)) == 0) continue;
            var local = new Vector3(((cell % 2) + .5f) * 5.12f / 2f,
                .025f, ((cell / 2) + .5f) * 5.12f / 2f);
            sum += local - _pivot; occupied++;
        }
        return sum / Math.Max(1, occupied);
    }

    void RefreshRoute()
    {
        if (_routeLine == null || _arrowHead == null) return;
        int count = _stairGesture.Count;
        // The route is hidden when there are fewer than two steps, because the arrow direction
        // needs the last two points.
        _routeLine.enabled = _arrowHead.enabled = count >= 2;
        if (count < 2) return;
        var points = new Vector3[count];
        for (int i = 0; i < count; i++) points[i] = StepCenter(_stairGesture.Step(i));
        _routeLine.positionCount = count;
        _routeLine.SetPositions(points);
        var tip = points[count - 1];
        var direction = (tip - points[count - 2]).normalized;
        // The arrowhead's two barbs sit 0.4 back from the tip and 0.28 to each side, across the
        // final segment.
        var side = Vector3.Cross(direction, Vector3.up) * .28f;
        _arrowHead.positionCount = 3;
        _arrowHead.SetPositions(new[] { tip - direction * .4f + side, tip, tip - direction * .4f - side });
    }

    void UpdateSurfaceSide()
    {
        if (_surface == null || _spec == null) return;
        // The camera is mapped into grid-local space. Without a camera, a fixed point counts as
        // inside for walls (z is -1) and outside for other kinds.
        Vector3 cameraOffset = MainCamera.instance != null
            ? _inverse * (MainCamera.instance.transform.position - _base - _pivot) + _pivot
            : new Vector3(0, 4.84f, -1);
        bool outside = _spec.Kind == PieceKind.Wall ? cameraOffset.z >= 0 : cameraOffset.y >= 0;
        _wallSide = outside ? 1f : -1f;
        // The same offset is read by Intersect, so hit tests match the tiles where they are drawn.
        var offset = EditGridProjection.SurfaceOffset(_spec.Kind, outside);
        _surface.localPosition = new Vector3(offset.X, offset.Y, offset.Z);
    }

    void RefreshColors() => RefreshColors(Mask, HoveredCell, EditCode);
    void RefreshColors(int mask, int hover, int code)
    {
        // Nothing is done when mask, hover and code all equal the last drawn values.
        if (_shownMask == mask && _shownHover == hover && _shownCode == code) return;
        int oldMask = _shownMask, oldHover = _shownHover;
        _shownMask = mask; _shownHover = hover; _shownCode = code;
        RefreshRoute();
        bool gesture = _gridKind == PieceKind.Ramp;
        for (int i = 0; i < _tiles.Count; i++)
        {
            int bit = 1 << i;
            bool selected = (mask & bit) != 0, hovered = i == hover;
            // Only tiles whose bit or hover status changed are redrawn; a negative old mask (the
            // first draw after a build) redraws all tiles.
            if (oldMask >= 0 && ((oldMask ^ mask) & bit) == 0 && (i == oldHover) == hovered) continue;
            // Ramp tiles fade by hover first and selection second; other kinds shade by selection
            // first and hover second.
            float alpha = gesture
                ? hovered ? .64f : selected ? .46f : .28f
                : selected ? (hovered ? .64f : .36f) : (hovered ? .42f : .14f);
            if (_usingSourceMaterial) SourceEditMaterial.SetCellProperties(_block, selected, gesture, alpha);
            else
            {
                _block.Clear();
                Color fallback = SourceEditMaterial.FallbackColor(selected, gesture, alpha);
                _block.SetColor(BaseColor, fallback);
                _block.SetColor(ColorProperty, fallback);
            }
            _tiles[i].SetPropertyBlock(_block);
            // A hovered outline is brighter, fully opaque and wider.
            Color outline = hovered ? new(.85f, 1, 1, 1) : new(.86f, .96f, 1, .94f);
            _outlines[i].startColor = outline; _outlines[i].endColor = outline;
            _outlines[i].widthMultiplier = hovered ? .028f : .018f;
            if (_usingSourceLines)
            {
                _block.Clear();
                _block.SetVector("_SelectionColor", new(outline.r, outline.g, outline.b, 1));
                _block.SetFloat("_OverlayOpacity", outline.a);
                _outlines[i].SetPropertyBlock(_block);
            }
        }
    }

    static Material MakeMaterial(string name, int queue)
    {
        // Shaders are tried in order, and the method throws if none is found.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        if (shader == null) shader = Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No compatible world edit overlay shader is available.");
        var material = new Material(shader) { name = name, renderQueue = queue };
        // Set every conventional colour property supported by URP Lit/Unlit and Standard.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1);
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3);
        // Alpha blending with no depth write, an always-pass depth test and no culling keeps the
        // overlay visible through geometry and from both sides.
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.EnableKeyword("_ALPHABLEND_ON");
        return material;
    }

    void SetVisibleLayer()
    {
        // Layer 0 is used unless the camera does not render it; then the lowest layer the camera
        // does render is used. An empty culling mask leaves layer 0.
        int layer = 0;
        Camera cursorCamera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        if (cursorCamera != null && (cursorCamera.cullingMask & 1) == 0)
        for (int i = 0; i < 32; i++) if ((cursorCamera.cullingMask & (1 << i)) != 0) { layer = i; break; }
        // The pooled list is returned when the scope ends.
        using var nodes = CollectionPool<List<Transform>, Transform>.Get(out var items);
        _root.GetComponentsInChildren(true, items);
        foreach (var node in items) node.gameObject.layer = layer;
    }

    public string Describe() => "EditSurface active=" + Active + " piece=" + (_piece != null ? _piece.Id : 0)
        + " kind=" + (_spec != null ? _spec.Kind.ToString() : "none") + " mask=" + Mask
        + " hover=" + HoveredCell + " dragging=" + _dragging + " paintSolid=" + _paintSolid
        + " wallSide=" + _wallSide + " confirm=" + ConfirmRequested + " " + _sourceEditMaterial.Describe();

    void HideCurrentSource()
    {
        // Destroyed renderers and roots are pruned first. The current visual is then bound and its
        // renderers hidden, so renderers added to it mid-edit are hidden too.
        using var _ = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.GridSource, true);
        _discardedRenderers.Clear();
        // Destroyed renderers compare equal to null through Unity's overloaded equality.
        foreach (var renderer in _hiddenSource.Keys) if (renderer == null) _discardedRenderers.Add(renderer);
        foreach (var renderer in _discardedRenderers) _hiddenSource.Remove(renderer);
        _discardedRenderers.Clear();

        for (int i = _visibilityRoots.Count - 1; i >= 0; i--)
        {
            if (_visibilityRoots[i] != null) continue;
            EditSourceVisibility.Unbind(_visibilityRoots[i], this);
            _visibilityRoots.RemoveAt(i);
        }

        // If the session has no visual for the piece, nothing more is hidden.
        if (_piece == null || !_session.Visuals.TryGetValue(_piece.Id, out var visual) || visual == null) return;
        var root = visual.transform;
        if (!_visibilityRoots.Contains(root))
        {
            EditSourceVisibility.Bind(root, this);
            _visibilityRoots.Add(root);
        }
        using var nodes = CollectionPool<List<Renderer>, Renderer>.Get(out var items);
        visual.GetComponentsInChildren(true, items);
        // Each renderer's current flag is recorded as the value to restore.
        foreach (var renderer in items) HideSourceRenderer(renderer, renderer.forceRenderingOff);
    }

    void HideSourceRenderer(Renderer renderer, bool restoreForcedOff)
    {
        if (renderer == null) return;
        // TryAdd keeps the first recorded value, so hiding again each frame does not overwrite the
        // original with true.
        _hiddenSource.TryAdd(renderer, restoreForcedOff);
        if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
    }

    internal void HideCreatedSourceRenderer(Renderer renderer, Renderer source)
    {
        if (renderer == null) return;
        // Preserve whichever state the source had before it was hidden, and hide only
        // this concrete instance.
        bool restoreForcedOff = renderer.forceRenderingOff;
        if (source != null)
            restoreForcedOff |= _hiddenSource.TryGetValue(source, out bool original) ? original : source.forceRenderingOff;
        HideSourceRenderer(renderer, restoreForcedOff);
    }

    public void End()
    {
        // End can run repeatedly. The grid is only deactivated and kept for the next Begin.
        foreach (var root in _visibilityRoots) EditSourceVisibility.Unbind(root, this);
        _visibilityRoots.Clear();
        _discardedRenderers.Clear();
        // Recorded flags are restored, and destroyed renderers are skipped.
        foreach (var pair in _hiddenSource) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
        _hiddenSource.Clear();
        _stairGesture.Clear();
        Active = false; ConfirmRequested = false; HoveredCell = -1;
        _dragging = false; _dragChanged = false; _lastPaintCell = -1;
        if (_root != null) _root.SetActive(false);
        _spec = null; _piece = null;
    }

    void DestroyGrid()
    {
        if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        foreach (var mesh in _meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (_tileMaterial != null) UnityEngine.Object.Destroy(_tileMaterial);
        if (_lineMaterial != null) UnityEngine.Object.Destroy(_lineMaterial);
        _meshes.Clear(); _tiles.Clear(); _outlines.Clear(); _root = null; _surface = null;
        _routeLine = _arrowHead = null;
        _tileMaterial = _lineMaterial = null; _usingSourceMaterial = _usingSourceLines = false;
        // Resetting the sentinels makes the next RefreshColors redraw every tile.
        _shownMask = -1; _shownHover = -2; _shownCode = -1;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and after disposal Begin throws.
        if (_disposed) return;
        End(); DestroyGrid(); _sourceEditMaterial.Dispose(); _disposed = true;
    }

    /// <summary>
    /// Rejects vectors with any NaN or infinite component.
    /// </summary>
    static bool Finite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
        && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
        && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
}
