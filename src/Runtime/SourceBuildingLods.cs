/*
 * Loads a JSON catalog of level-of-detail tiers for building models once, keyed by model name, and
 * keeps it for later calls; a missing or rejected file leaves an empty catalog. Display wraps one
 * mesh filter and renderer, works out the model's bounding-sphere center in world space, and on
 * each ApplySettled call picks a tier from the camera's projected size, swapping in that tier's
 * shared mesh and materials or putting the original ones back. CameraView builds at most one View
 * per frame. WarmGeometry yields one bake action per selectable tier so tier meshes can be
 * produced ahead of display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal static class SourceBuildingLods
{
    [Serializable] internal sealed class Catalog
    {
        public int Version;
        public Model[] Models;
    }
    [Serializable] internal sealed class Model
    {
        public string Name;
        public float[] Center;
        public float Radius;
        public Tier[] Tiers;
    }
    [Serializable] internal sealed class Tier
    {
        public string Model;
        public float ScreenSize;
        public int[] VertexSections;
        bool _compatible;
        int _checkedSectionCount = -1;
        /// <summary>
        /// True only when every vertex section id lies in [0, sectionCount); null VertexSections
        /// gives false. The result is kept for the last sectionCount, so repeated calls with the
        /// same count skip the scan.
        /// </summary>
        internal bool CanAnimate(int sectionCount)
        {
            if (_checkedSectionCount == sectionCount) return _compatible;
            _checkedSectionCount = sectionCount;
            return _compatible = VertexSections != null &&
                   Array.TrueForAll(VertexSections,
                       id => id >= 0 && id < sectionCount);
        }
    }
    static Dictionary<string, Model> _catalog;
    internal readonly struct View
    {
        internal readonly Vector3 Position;
        /// <summary>
        /// Larger of the absolute m00 and m11 scale terms; it is zero in a default View, which
        /// Choose treats as having no camera.
        /// </summary>
        internal readonly float Projection;
        readonly bool _orthographic;
        internal View(Camera camera)
        {
            var projection = camera.nonJitteredProjectionMatrix;
            Position = camera.transform.position;
            Projection = Mathf.Max(
                Mathf.Abs(projection.m00),
                Mathf.Abs(projection.m11));
            _orthographic = camera.orthographic;
        }
        /// <summary>
        /// Returns (Projection * radius)² divided by the squared distance to the camera, or by 1
        /// when orthographic. With Projection 2, radius 5 and distance 20: 10² / 400 = 0.25, a size
        /// of 0.5. The distance floor avoids dividing by zero when the camera sits on the center.
        /// </summary>
        internal float DiameterSquared(Vector3 center, float radius)
        {
            var diameter = Projection * radius;
            return diameter * diameter / (_orthographic
                ? 1f
                : Mathf.Max(.0001f, (center - Position).sqrMagnitude));
        }
    }
    internal static View CameraView
    {
        get
        {
            // When there is no main camera or it has no Camera component, the cached View is the
            // default one.
            if (_viewFrame == Time.frameCount) return _view;
            _viewFrame = Time.frameCount;
            _view = MainCamera.instance != null &&
                    MainCamera.instance.TryGetComponent(out Camera camera)
                ? new View(camera)
                : default;
            return _view;
        }
    }
    static View _view;
    static int _viewFrame = -1;

    internal static void Prepare() => Read();
    static Dictionary<string, Model> Read()
    {
        // An empty result is cached too, so a missing or rejected file is not read again.
        if (_catalog != null) return _catalog;
        var result = new Dictionary<string, Model>(StringComparer.Ordinal);
        var path = Path.Combine(FortniteModelLoader.ModelRoot, "building-lods.json");
        if (File.Exists(path))
        {
            try
            {
                var loaded = BuildSerializer.Deserialize<Catalog>(File.ReadAllText(path));
                if (loaded is not { Version: 1 } || loaded.Models == null)
                    throw new InvalidDataException("Unsupported source building LOD catalog");
                foreach (var model in loaded.Models)
                {
                    if (string.IsNullOrEmpty(model?.Name) ||
                        model.Center?.Length != 3 ||
                        !Finite(model.Center[0]) || !Finite(model.Center[1]) || !Finite(model.Center[2]) ||
                        !Finite(model.Radius) || model.Radius <= 0f || model.Tiers == null)
                        throw new InvalidDataException("Invalid source building LOD bounds");
                    // Starting at 1 means thresholds must lie in [0, 1] and must not increase from
                    // tier to tier: 0.5, 0.2, 0 passes, while 0.2 followed by 0.5 is rejected.
                    var previous = 1f;
                    foreach (var tier in model.Tiers)
                    {
                        if (string.IsNullOrEmpty(tier?.Model) ||
                            !Finite(tier.ScreenSize) || tier.ScreenSize < 0f || tier.ScreenSize > previous)
                            throw new InvalidDataException("Invalid source LOD thresholds for " + model.Name);
                        previous = tier.ScreenSize;
                    }
                    // A duplicate name makes Add throw, which the catch below treats like any
                    // other invalid entry.
                    result.Add(model.Name, model);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Source building LOD catalog rejected: {ex.Message}");
                // Any failure drops models already added as well, so the catalog is used whole or
                // not at all.
                result.Clear();
            }
        }
        return _catalog = result;
    }
    static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);

    internal static IEnumerable<(string Key, Action Bake)> WarmGeometry(PieceSpec spec)
    {
        if (!SourceBuildingAssets.TryResolve(spec, out var definition) ||
            !Read().TryGetValue(definition.Model, out var model)) yield break;
        // Same offset as ForBuilding, so warmed renders match the ones Display requests later.
        var offset = new Vector3(2.56f, 0f, spec.Kind == PieceKind.Ramp ? 0 : 5.12f);
        var rotation = (spec.Rotation + definition.Rotation) % 4;
        // Tiers with ScreenSize 0 are skipped because Choose can never select them, since a
        // squared size is never below 0.
        foreach (var tier in model.Tiers)
            if (tier.ScreenSize > 0f)
                yield return (
                    tier.Model,
                    () =>
                    {
                        // Runs only when the caller invokes the action; it throws when the shared
                        // render for the tier cannot be produced.
                        if (!SourceBuildingAssets.TrySharedLodRender(
                            tier.Model,
                            offset,
                            rotation,
                            definition.Mirror,
                            out _,
                            out _))
                            throw new InvalidDataException(
                                "Missing source LOD " + tier.Model);
                    });
    }

    internal static Display ForBuilding(
        MeshFilter filter,
        PieceSpec spec,
        SourceBuildDefinition definition)
    {
        var offset = new Vector3(
            2.56f,
            0f,
            spec.Kind == PieceKind.Ramp ? 0 : 5.12f);
        return ForMesh(
            filter,
            definition.Model,
            offset,
            (spec.Rotation + definition.Rotation) % 4,
            definition.Mirror);
    }

    internal static Display ForMesh(
        MeshFilter filter,
        string name,
        Vector3 offset,
        int rotation,
        bool mirror,
        bool moving = false)
    {
        // Returns null when the model is unknown, has no tiers, or the filter has no MeshRenderer.
        if (!Read().TryGetValue(name, out var model) || model.Tiers.Length == 0 ||
            !filter.TryGetComponent(out MeshRenderer renderer)) return null;
        return new Display(
            filter,
            renderer,
            model,
            offset,
            rotation,
            mirror,
            moving);
    }

    internal sealed class Display
    {
        readonly MeshFilter _filter;
        readonly MeshRenderer _renderer;
        readonly Model _model;
        readonly Vector3 _offset;
        readonly Vector3 _localCenter, _settledCenter;
        readonly int _rotation;
        readonly bool _mirror, _moving;
        readonly Mesh _original;
        readonly Material[] _originalMaterials;
        int _current;
        internal int Current => _current;
        internal Model Profile => _model;
        /// <summary>
        /// A moving display recomputes the world center on every read; otherwise the center fixed
        /// at construction is used.
        /// </summary>
        internal Vector3 Center =>
            _moving
                ? _filter.transform.TransformPoint(_localCenter)
                : _settledCenter;

        internal Display(
            MeshFilter filter,
            MeshRenderer renderer,
            Model model,
            Vector3 offset,
            int rotation,
            bool mirror,
            bool moving)
        {
            _filter = filter;
            _renderer = renderer;
            _model = model;
            _offset = offset;
            _rotation = rotation;
            _mirror = mirror;
            _moving = moving;
            // Captured at construction; Restore puts these back when tier 0 is chosen.
            _original = filter.sharedMesh;
            _originalMaterials = renderer.sharedMaterials;
            var center = new Vector3(model.Center[0], model.Center[1], model.Center[2]) + offset;
            // Mirroring reflects x across the 5.12 width, so x 1 becomes 4.12.
            if (mirror) center.x = 5.12f - center.x;
            var pivot = new Vector3(2.56f, 0f, 2.56f);
            // Rotates the center about the piece pivot by 90 degrees per quarter turn, in the
            // filter's local space.
            _localCenter = pivot + Quaternion.Euler(0f, rotation * 90f, 0f) * (center - pivot);
            _settledCenter = filter.transform.TransformPoint(_localCenter);
        }

        /// <summary>
        /// Returns 0 for the original mesh or i + 1 for tier i. Scanning from the last tier down
        /// returns the highest index whose threshold exceeds the size. With thresholds 0.5 and 0.2:
        /// size 0.1 (0.01 &lt; 0.04) gives 2, size 0.3 (0.09 &lt; 0.25) gives 1, and size 0.6 gives
        /// 0.
        /// </summary>
        internal int Choose(View view)
        {
            if (view.Projection <= 0f || !Finite(view.Projection)) return 0;
            var diameterSquared = view.DiameterSquared(
                Center,
                _model.Radius);
            for (var i = _model.Tiers.Length - 1; i >= 0; i--)
            {
                if (diameterSquared < _model.Tiers[i].ScreenSize * _model.Tiers[i].ScreenSize)
                    return i + 1;
            }
            return 0;
        }

        internal void ApplySettled(View view)
        {
            var target = Choose(view);
            // Nothing to do when the chosen tier is already shown.
            if (target == _current) return;
            // If the tier's render cannot be produced, the original mesh is shown instead.
            if (target != 0 && TryTier(target, out var mesh, out var mats))
                Apply(target, mesh, mats);
            else
                Restore();
        }

        internal bool TryGetDisplayedBreakupMesh(
            int sectionCount,
            out Mesh mesh,
            out int[] sections)
        {
            sections = null;
            // A mesh is reported only while a tier is displayed.
            mesh = _current > 0 ? _filter.sharedMesh : null;
            if (mesh == null) return false;
            var tier = _model.Tiers[_current - 1];
            // Section ids are handed out only when they are valid for sectionCount and match the
            // mesh's vertex count; otherwise the call still returns true, with null sections.
            if (tier.CanAnimate(sectionCount) &&
                tier.VertexSections.Length == mesh.vertexCount)
                sections = tier.VertexSections;
            return true;
        }
        bool TryTier(int target, out Mesh mesh, out Material[] mats)
            => SourceBuildingAssets.TrySharedLodRender(
                _model.Tiers[target - 1].Model,
                _offset, _rotation, _mirror, out mesh, out mats);
        void Apply(int target, Mesh mesh, Material[] materials)
        {
            _filter.sharedMesh = mesh;
            _renderer.sharedMaterials = materials;
            _current = target;
        }
        internal void Restore()
        {
            if (_current == 0) return;
            Apply(0, _original, _originalMaterials);
        }
    }
}
