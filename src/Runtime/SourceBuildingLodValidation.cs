/*
 * Runs a self-test that builds one piece for each distinct building model and checks that its
 * level-of-detail display switches tiers at the distances its profile predicts. For every tier
 * with a nonzero screen size, a disabled 16:9 camera is placed just inside and just outside the
 * computed switch distance, at two field-of-view values. At each spot the chosen tier, the swapped
 * mesh, the material slots and the unchanged collider are checked. Each piece is destroyed in a
 * finally block, and door leaves are tested once per distinct source model.
 */
using System;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal static class SourceBuildingLodValidation
{
    internal static string Run()
    {
        LabAudioSilence.Validate(); LabQuicksaveIsolation.Verify();
        var cameraObject = new GameObject("Private building LOD test camera");
        var camera = cameraObject.AddComponent<Camera>(); camera.enabled = false; camera.aspect = 16f / 9f;
        // checks counts every passing assertion; doorSources makes sure each door source model's
        // leaf is validated only once, even when several building models share it.
        int checks = 0, positiveTiers = 0, doorLeaves = 0; var doorSources = new System.Collections.Generic.HashSet<string>();
        // OrderByDescending on the bool Mirror puts true first, so each model keeps its mirrored
        // entry when one exists.
        var models = SourceBuildingAssets.All.GroupBy(entry => entry.Model)
            .Select(group => group.OrderByDescending(entry => entry.Mirror).First()).ToArray();
        // Fails fast: the first false condition throws with its label, so the final tally is
        // reported only when every check passed.
        void Check(bool ok, string label) { checks++; if (!ok) throw new InvalidOperationException("Source LOD fixture " + label); }
        void ValidateDisplay(SourceBuildingLods.Display display, MeshFilter filter, MeshCollider collider)
        {
            Check(display != null && collider != null && collider.enabled, filter.name + " render and collision attachment");
            var nearMesh = filter.sharedMesh; var renderer = filter.GetComponent<MeshRenderer>();
            var nearMaterials = renderer.sharedMaterials; var originalCollider = collider.sharedMesh;
            // Every camera placement lies on this one normalized diagonal from the display center,
            // so only the distance changes between placements.
            var direction = new Vector3(1f, .8f, -1.4f).normalized; var profile = display.Profile;
            for (int tier = 0; tier < profile.Tiers.Length; tier++)
            {
                var metadata = profile.Tiers[tier];
                // Every tier must have loadable source data with at least one submesh. Tiers with
                // screen size 0 are then skipped, because dividing by zero leaves them no finite
                // switch distance.
                Check(FortniteModelLoader.TryData(metadata.Model, out var data) && data.Submeshes?.Length > 0, metadata.Model + " source topology");
                if (metadata.ScreenSize == 0f) continue;
                positiveTiers++;
                foreach (float fov in new[] { 50.534f, 86f })
                {
                    camera.fieldOfView = fov;
                    // Distance at which the profile radius fills ScreenSize of the view: radius /
                    // (tan(fov/2) × screenSize). For example, radius 2, fov 86 and screen size 0.5
                    // give 2 / (0.9325 × 0.5) ≈ 4.29.
                    float boundary = profile.Radius / (Mathf.Tan(fov * Mathf.Deg2Rad / 2f) * metadata.ScreenSize);
                    // Just inside the boundary (0.03% closer), Choose must still pick this tier;
                    // just outside, ApplySettled must move the display to the next tier.
                    camera.transform.position = display.Center + direction * (boundary * (1f - 3e-4f));
                    Check(display.Choose(new SourceBuildingLods.View(camera)) == tier, metadata.Model + " near boundary");
                    camera.transform.position = display.Center + direction * (boundary * (1f + 3e-4f));
                    var settled = new SourceBuildingLods.View(camera);
                    display.ApplySettled(settled);
                    // After the switch, the filter must hold a different mesh. Its vertex count
                    // must equal the source float count divided by three, and its first submesh
                    // index count must match the source data.
                    Check(display.Current == tier + 1 && filter.sharedMesh != nearMesh
                        && filter.sharedMesh.vertexCount == data.Vertices.Length / 3
                        && (long)filter.sharedMesh.GetIndexCount(0) == data.Submeshes[0].Indices.Length,
                        metadata.Model + " far boundary and geometry");
                    var materials = renderer.sharedMaterials;
                    // The far tier must expose one material per source submesh, while the collider
                    // keeps the original near mesh and stays enabled.
                    Check(materials.Length == data.Submeshes.Length && collider.sharedMesh == originalCollider && collider.enabled, metadata.Model + " material slots and original collider");
                    for (int slot = 0; slot < materials.Length; slot++)
                    {
                        var source = data.Materials[data.Submeshes[slot].MaterialIndex]; var material = materials[slot];
                        var texture = material != null && material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : null;
                        // Each slot's material name must equal its source material's name, and
                        // when that source names a base color texture the material must have
                        // _BaseMap bound.
                        Check(material != null && material.name == source.Name && (string.IsNullOrEmpty(source.BaseColorTexture) || texture != null), metadata.Model + " original tier material");
                    }
                }
            }
            // Moving back to half a unit from the center must restore tier 0 with the original
            // mesh, material array and collider.
            camera.transform.position = display.Center + direction * .5f;
            display.ApplySettled(new SourceBuildingLods.View(camera));
            Check(display.Current == 0 && filter.sharedMesh == nearMesh
                && renderer.sharedMaterials.SequenceEqual(nearMaterials)
                && collider.sharedMesh == originalCollider && collider.enabled,
                profile.Name + " close tier and collision restored");
        }
        try
        {
            foreach (var definition in models)
            {
                var spec = new PieceSpec(default, (PieceKind)definition.Kind, 3, (BuildMaterial)definition.Material, definition.Mask, false) { EditCode = definition.EditCode };
                // Each piece is created 400 units up with a fixed id and health equal to max
                // health.
                var instance = PieceVisuals.Create(new BuildPiece { Id = 900_000, Spec = spec, Health = 150f, MaxHealth = 150f }, Vector3.up * 400f, false, true);
                try
                {
                    var filter = instance.GetComponent<MeshFilter>();
                    ValidateDisplay(SourceBuildingLods.ForBuilding(filter, spec, definition), filter,
                        instance.GetComponent<MeshCollider>());

                    var door = instance.GetComponent<BuildDoor>();
                    if (door != null && doorSources.Add(door.SourceModel))
                    {
                        door.ApplyState(true, 1, true); doorLeaves++;
                        var leaf = door.LeafCollider.GetComponent<MeshFilter>();
                        // Mirrored leaves get an x offset built from the constants shown;
                        // unmirrored leaves use the origin.
                        var origin = definition.Mirror ? new Vector3(400f * .01f * 2f * .64f, 0f, 0f) : Vector3.zero;
                        ValidateDisplay(SourceBuildingLods.ForMesh(leaf, door.SourceModel, origin, 0, definition.Mirror, true), leaf,
                            (MeshCollider)door.LeafCollider);
                    }
                }
                finally { UnityEngine.Object.DestroyImmediate(instance); }
            }
        }
        finally { UnityEngine.Object.DestroyImmediate(cameraObject); }
        // Reached only if no check threw: requires exactly 96 distinct models and three validated
        // door leaves.
        Check(models.Length == 96 && doorLeaves == 3, "expected all 96 build models and all three hinged leaves");
        return $"PASS source building LODs: {models.Length} render models, {doorLeaves} opened door leaves, " +
            $"{positiveTiers} positive-distance tiers and {checks:N0} checks at two camera FOVs.";
    }
}
