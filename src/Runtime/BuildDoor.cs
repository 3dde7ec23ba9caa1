using System;
using System.Collections.Generic;
using System.IO;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// One source door leaf on its own hinge, with a mesh collider built from the source collision model when one exists.
/// </summary>
public sealed class BuildDoor : MonoBehaviour
{
    /// <summary>Opening side chosen from the viewer when opening and retained by clients.</summary>
    public int OpenDirection { get; private set; } = 1;
    public float OpenAngleDegrees = 90f;
    public float DegreesPerSecond = 360f;

    static bool _read;
    Transform _hinge;
    Quaternion _closedRotation;
    MeshRenderer _renderer;
    MeshCollider _collider;
    WallForming _forming;
    bool _formingUnavailable;
    bool _constructing;
    SourceBuildingLods.Display _lod;
    float _angle;
    float _targetAngle;
    bool _mirrored;
    BuildMaterial _material;
    Vector3 _aimPoint;
    bool _hasAimPoint;

    /// <summary>Invoked with a requested state instead of applying it directly.</summary>
    public Action<BuildDoor, bool, int> StateRequested;
    /// <summary>Remote aim point a host validates against the requester's authoritative hitscan.</summary>
    public Vector3 RequestedPoint { get; private set; }
    /// <summary>Game prompt component supplied by the native door mesh.</summary>
    public BuildDoorInteractible NativeInteractible { get; private set; }
    public int PieceId { get; private set; }
    /// <summary>Current settled open state.</summary>
    public bool IsOpen { get; private set; }
    public string SourceActor { get; private set; }
    public string SourceModel { get; private set; }

    /// <summary>Native visible leaf collider.</summary>
    public Collider LeafCollider => _collider;
    /// <summary>Actual visible leaf handle position used for prompts and persistent crosshairs.</summary>
    public Vector3 HandleWorldPosition => _renderer != null
        ? _renderer.bounds.center
        : transform.position;
    public Vector3 HingeWorldPosition => _hinge != null ? _hinge.position : transform.position;

    /// <summary>
    /// Attaches a disposable source-hinge leaf whose native interactible
    /// forwards to this BuildDoor.
    /// </summary>
    public static BuildDoor Attach(GameObject pieceRoot, BuildPiece piece)
    {
        if (pieceRoot == null || piece?.Spec == null || piece.Spec.Kind != PieceKind.Wall)
            return null;
        if (!SourceBuildingAssets.TryResolve(piece.Spec, out var source)) return null;
        ReadCatalog();
        if (!Definitions.TryGetValue(source.Actor, out var door) ||
            door.Offset?.Length != 3 ||
            !FortniteModelLoader.TryData(door.Model, out var model))
            return null;

        var behaviour = pieceRoot.AddComponent<BuildDoor>();
        try
        {
            behaviour.PieceId = piece.Id;
            behaviour.SourceActor = door.Actor;
            behaviour.SourceModel = door.Model;
            behaviour._mirrored = source.Mirror;
            behaviour._material = piece.Spec.Material;

            var hingeObject = new GameObject("Original door hinge " + door.Model);
            hingeObject.transform.SetParent(pieceRoot.transform, false);
            behaviour._hinge = hingeObject.transform;

            Vector3 cell = new(2.56f, 0, 2.56f);
            Vector3 hinge = new(
                2.56f + door.Offset[0],
                door.Offset[1],
                door.Offset[2]);
            // Mirroring reflects the hinge across the cell centre at 2.56, giving 5.12 - x: a
            // hinge at x 3.0 becomes 5.12 - 3.0 = 2.12 locally.
            if (source.Mirror) hinge.x = 2.56f * 2 - hinge.x;
            behaviour._closedRotation = Quaternion.Euler(0f,
                (piece.Spec.Rotation + source.Rotation) % 4 * 90, 0f);
            // Rotates the hinge about the cell centre rather than the piece origin, so a quarter
            // turn keeps the door inside its 5.12 cell; e.g. an offset x of 0 gives hinge.x 2.56,
            // which stays at the centre for every rotation.
            behaviour._hinge.localPosition =
                cell + behaviour._closedRotation * (hinge - cell);
            behaviour._hinge.localRotation = behaviour._closedRotation;

            var leaf = new GameObject("Original door leaf " + door.Model);
            leaf.transform.SetParent(behaviour._hinge, false);
            leaf.layer = pieceRoot.layer;
            var owner = leaf.AddComponent<ImportedModelLifetime>();
            Vector3 outerOffset = source.Mirror
                ? new Vector3(2.56f * 2, 0, 0)
                : Vector3.zero;
            var visualMesh = FortniteModelLoader.MakeMesh(model,
                outerOffset, 0, source.Mirror);
            owner.Owned.Add(visualMesh);
            var visual = leaf.AddComponent<MeshFilter>();
            visual.sharedMesh = visualMesh;
            behaviour._renderer = leaf.AddComponent<MeshRenderer>();
            behaviour._renderer.sharedMaterials = SourceBuildingAssets.SharedMaterials(model);
            Mesh physics;
            if (FortniteModelLoader.TryData(door.Collision, out var collisionModel))
            {
                // The collision model is offset the opposite way from the visual mesh when not
                // mirrored; the two offsets differ, so they must not be merged into one value.
                Vector3 offset = new(source.Mirror ? 2.56f : -2.56f, 0, 0);
                physics = FortniteModelLoader.MakeMesh(collisionModel,
                    offset, 0, source.Mirror);
                owner.Owned.Add(physics);
            }
            else physics = visualMesh;
            behaviour._collider = leaf.AddComponent<MeshCollider>();
            behaviour._collider.sharedMesh = physics;
            behaviour.NativeInteractible = leaf.AddComponent<BuildDoorInteractible>();
            behaviour.NativeInteractible.Door = behaviour;
            return behaviour;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Original door could not attach: " + e.Message);
            // Destroying the hinge also destroys the leaf and its owned meshes, leaving the piece
            // root as it was before this call.
            if (behaviour._hinge != null) Destroy(behaviour._hinge.gameObject);
            Destroy(behaviour);
            return null;
        }
    }

    /// <summary>Source direction for the supplied viewer: positive is the closed outward normal.</summary>
    public int OpeningDirectionFor(Vector3 viewOrigin)
    {
        if (_hinge == null) return 1;
        Vector3 outward = transform.TransformDirection(_closedRotation * Vector3.forward);
        // Viewers exactly on the closed plane count as being in front and get direction 1.
        int direction = Vector3.Dot(viewOrigin - _hinge.position, outward) >= 0 ? 1 : -1;
        // A mirrored leaf turns the opposite way for the same rotation sign, so the viewer side is
        // flipped to keep the door swinging away.
        return _mirrored ? -direction : direction;
    }

    /// <summary>
    /// Local/host interaction point. The visible leaf must be within reach
    /// before the state is requested or applied.
    /// </summary>
    public bool Toggle(Vector3 viewOrigin, Character viewer = null)
    {
        if (_hinge == null || !TryVisibleInteractionPoint(viewOrigin, 3.5f, out var point, viewer))
            return false;
        RequestedPoint = point;
        bool open = !IsOpen;
        // Closing reuses the stored opening side so the leaf swings back along the path it opened
        // on, whoever the viewer is.
        int direction = open ? OpeningDirectionFor(viewOrigin) : OpenDirection;
        // When a handler is present the state is only requested; nothing changes locally until
        // ApplyState is called, for example by the host.
        if (StateRequested != null) StateRequested(this, open, direction);
        else ApplyState(open, direction);
        return true;
    }

    /// <summary>Applies a validated settled state and local rotation cues.</summary>
    public void ApplyState(bool open, int direction, bool immediate = false)
    {
        // Any non-negative value is treated as 1, so a zero sent over the network still opens the
        // door.
        direction = direction < 0 ? -1 : 1;
        bool changed = IsOpen != open;
        IsOpen = open;
        OpenDirection = direction;
        // The angle is clamped to 1..120 degrees, so an open door always visibly moves and never
        // folds back into the wall.
        _targetAngle = open ? direction *
            Mathf.Clamp(OpenAngleDegrees, 1f, 120f) : 0f;
        // Immediate application snaps the pose and plays no cue, which suits restoring a saved or
        // joined state.
        if (immediate)
        {
            _angle = _targetAngle;
            ApplyPose();
        }
        if (changed && !immediate)
            FortniteCuePlayer.Play((open ? "DoorOpen" : "DoorClose") +
                (_material == BuildMaterial.Brick ? "Brick" :
                    _material == BuildMaterial.Metal ? "Metal" : ""),
                HingeWorldPosition,
                FortniteAudio.MixVolume * .5f * FortniteAudio.DoorVolume);
        // The prompt is refreshed only when the hovered interactible is this leaf, so its
        // Open/Close label follows the new state.
        if (changed && Interaction.instance != null &&
            ReferenceEquals(Interaction.instance.currentHovered, NativeInteractible))
            GUIManager.instance?.RefreshInteractablePrompt();
    }

    internal void EnableLod()
    {
        if (_renderer == null || !_renderer.TryGetComponent(out MeshFilter filter)) return;
        Vector3 outerOffset = _mirrored
            ? new Vector3(2.56f * 2, 0, 0)
            : Vector3.zero;
        _lod = SourceBuildingLods.ForMesh(filter,
            SourceModel,
            outerOffset,
            0,
            mirror: _mirrored,
            moving: true);
    }

    void Update()
    {
        if (_hinge == null) return;
        // MoveTowardsAngle takes the short way round; at least 1 degree per second keeps a zero or
        // negative speed from freezing the leaf.
        _angle = Mathf.MoveTowardsAngle(_angle, _targetAngle,
            Mathf.Max(1f, DegreesPerSecond) * Time.deltaTime);
        ApplyPose();
        if (!_constructing && _hinge.gameObject.activeInHierarchy)
            _lod?.ApplySettled(SourceBuildingLods.CameraView);
    }

    void ApplyPose()
    {
        if (_hinge != null)
            _hinge.localRotation = _closedRotation *
                Quaternion.Euler(0f, _angle, 0f);
    }

    /// <summary>Forms source door geometry using its generated handle/hinge pivots.</summary>
    internal void SetConstruction(float progress)
    {
        _constructing = progress < 1;
        // Wood and finished doors skip forming and restore the full mesh.
        if (!_constructing || _material == BuildMaterial.Wood)
        {
            _forming?.Restore();
            return;
        }

        // LOD swaps are undone while forming, since both change the same mesh filter.
        _lod?.Restore();
        if (_formingUnavailable || _renderer == null || !WallForming.IsDoorLeaf(SourceModel)) return;
        if (_forming == null)
        {
            // A rejected definition must not be parsed again on every
            // construction step of this leaf.
            _formingUnavailable = true;
            if (!SourceSectionVisuals.TryRead(SourceModel, out var source) ||
                !WallForming.Supports(source) ||
                !_renderer.TryGetComponent(out MeshFilter filter) ||
                !_renderer.TryGetComponent(out ImportedModelLifetime owner)) return;
            try
            {
                _forming = WallForming.TryCreate(filter, source,
                    Quaternion.identity,
                    id =>
                    {
                        float[] pivot = source.Sections[id].Pivot;
                        // Pivot x is negated on mirrored leaves to match the mirrored mesh.
                        return new Vector3(_mirrored ? -pivot[0] : pivot[0],
                            pivot[1], pivot[2]);
                    }, owner, _mirrored);
                // A null result from creation marks forming unavailable; an exception leaves the
                // flag already set.
                _formingUnavailable = _forming == null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Door leaf forming setup skipped: " + e.Message);
            }
        }
        _forming?.Apply(progress);
    }

    /// <summary>
    /// Hides the disposable hinge together with its leaf and collider.
    /// </summary>
    internal void RetireLeaf()
    {
        if (_hinge != null) _hinge.gameObject.SetActive(false);
    }

    /// <summary>Whether the native prompt may own a ray hit.</summary>
    public bool IsLeaf(Collider collider)
        => collider != null && ReferenceEquals(collider, _collider);

    /// <summary>
    /// Finds the door leaf hit first along the ray and remembers the aim point.
    /// </summary>
    public static bool TryFind(Ray ray, float maxDistance, out BuildDoor door,
        Character viewer = null)
    {
        door = null;
        // Native backing, ordinary walls and a frame are solid. Only an authored
        // door leaf hit first receives the native "Open/Close" crosshair, so
        // solids in front still consume obstructed door aim.
        if (!Physics.Raycast(ray, out var solid, maxDistance,
            BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
            return false;
        var owner = solid.collider.GetComponentInParent<BuildDoor>();
        if (owner == null || !owner.IsLeaf(solid.collider) ||
            !BuildAimQuery.Clear(ray, solid.distance, viewer, 0))
            return false;
        // The hit point is cached on the door and tried first by the next reach check.
        owner._aimPoint = solid.point;
        owner._hasAimPoint = true;
        door = owner;
        return true;
    }

    /// <summary>Validates a wider-than-build reach against this exact collider.</summary>
    public bool CanInteractFrom(Vector3 origin, Vector3 requested, float reach,
        Character viewer = null)
    {
        if (_collider == null || !Finite(origin) || !Finite(requested)) return false;
        Vector3 delta = requested - origin;
        // There is a 0.1 slack on reach, and a point within 1 cm of the origin is rejected because
        // it gives no usable ray direction.
        if (delta.magnitude > reach + .1f || delta.sqrMagnitude < 1e-4f) return false;
        Ray ray = new(origin, delta.normalized);
        // The ray runs 0.18 beyond the requested point, and the hit must land within 0.22 of it,
        // so small drift in the point is allowed but a different surface is not.
        if (!Physics.Raycast(ray, out var hit, delta.magnitude + .18f,
            BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
            return false;
        return ReferenceEquals(hit.collider, _collider) &&
               Vector3.Distance(hit.point, requested) < .22f &&
               BuildAimQuery.Clear(ray, hit.distance, viewer, 0);
    }

    /// <summary>Finds a nearby source collider point before committing a door action.</summary>
    public bool TryVisibleInteractionPoint(Vector3 origin, float reach,
        out Vector3 point, Character viewer = null)
    {
        point = Vector3.zero;
        if (_collider == null || _renderer == null) return false;
        // The remembered crosshair point is tried first, so the action targets the spot the player
        // actually aimed at.
        if (_hasAimPoint && CanInteractFrom(origin, _aimPoint, reach, viewer))
        {
            point = _aimPoint;
            return true;
        }
        Vector3 center = _renderer.bounds.center;
        // Sample the leaf centre and points above and below it; the first
        // one that is reachable and unobstructed wins.
        foreach (Vector3 probe in new[] { center, center + Vector3.up * .3f,
            center - Vector3.up * .3f })
        {
            Vector3 target = probe - origin;
            if (target.sqrMagnitude < 1e-4f) continue;
            Ray probeRay = new(origin, target.normalized);
            // Testing this collider alone finds a point on the leaf, and CanInteractFrom then
            // confirms nothing else is in front of it.
            if (_collider.Raycast(probeRay, out var hit, reach + .1f) &&
                CanInteractFrom(origin, hit.point, reach, viewer))
            {
                point = hit.point;
                return true;
            }
        }
        return false;
    }
    static bool Finite(Vector3 point)
        => !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
           !float.IsNaN(point.y) && !float.IsInfinity(point.y) &&
           !float.IsNaN(point.z) && !float.IsInfinity(point.z);

    internal static void ReadCatalog()
    {
        // The catalog is read once per load, even if the file is missing or rejected, until
        // ReleaseCatalog resets the flag.
        if (_read) return;
        _read = true;
        string catalogPath = Path.Combine(FortniteModelLoader.ModelRoot,
            "building-doors.json");
        if (!File.Exists(catalogPath)) return;
        try
        {
            var catalog = BuildSerializer.Deserialize<SourceDoorCatalog>(File.ReadAllText(catalogPath));
            // Any version other than 1 rejects the whole catalog, and definitions already present
            // are left untouched.
            if (catalog?.Version != 1 || catalog.Entries == null)
                throw new InvalidDataException("Unsupported source door catalog");
            foreach (var door in catalog.Entries)
                if (!string.IsNullOrEmpty(door.Actor)) Definitions[door.Actor] = door;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Original door catalog rejected: " + e.Message);
        }
    }

    /// <summary>Clears process-local door definitions before a fresh BepInEx load/reload.</summary>
    public static void ReleaseCatalog()
    {
        Definitions.Clear();
        _read = false;
    }

    static readonly Dictionary<string, SourceDoorDefinition> Definitions = new();
}
