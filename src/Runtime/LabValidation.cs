/*
 * Runs in-game regression checks for the builder lab. Each public method either returns a PASS
 * summary string or throws InvalidOperationException through Check at the first failed assertion.
 * The harvest check builds a temporary object hierarchy high above the origin. It exercises
 * HarvestTargets classification, aiming, authority revalidation and depletion keys, then
 * BuildWorld depletion, JSON snapshot round-trips and stack caps, and destroys the fixtures in a
 * finally block. The other checks cover source building meshes and tools, camera obstruction,
 * brick texture layers, edit-view mappings, staged WAV audio and input-action isolation, and
 * RestoreLabWorld reloads a saved world into an authoritative session. Checks that create
 * colliders call Physics.SyncTransforms before querying so the physics scene sees the new
 * transforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakFortnite.Runtime;

/// <summary>Native-only regression checks for source assets used by the builder lab.</summary>
internal static class LabValidation
{
    /// <summary>
    /// The session is read only for its Creative flag and its world's resource cap; every other
    /// object is a local fixture. HarvestTargets.Reset is called before aiming and again in
    /// finally, so target state built up against the fixture does not outlive the check.
    /// </summary>
    public static string HarvestCheck(BuildSession session)
    {
        // Every assertion goes through Verify, so the count in the PASS message matches the
        // assertions actually made.
        int checks = 0;
        void Verify(bool value, string note) { Check(value, note); checks++; }

        (string Name, BuildMaterial Material)[] classification =
        {
            ("SM_PalmTree_02", BuildMaterial.Wood),
            ("Bush_Leaves", BuildMaterial.Wood),
            ("WoodenBench", BuildMaterial.Wood),
            ("AirportPlane", BuildMaterial.Metal),
            ("SteelPipe", BuildMaterial.Metal),
            ("Logo", BuildMaterial.Brick),
            ("Street", BuildMaterial.Brick)
        };
        // A recognized name must classify to the expected resource; an unrecognized name passes
        // only when Brick is expected. So "Logo" and "Street" pass whether they classify as Brick
        // or are not recognized at all.
        foreach (var item in classification)
            Verify(HarvestTargets.ClassifyName(item.Name, out var resource)
                    ? resource == item.Material
                    : item.Material == BuildMaterial.Brick, "Classification " + item.Name);

        // The fixture is displaced far outside the playable map.
        var root = new GameObject("Harvest regression fixture");
        // Children are placed by local position, so the palm, plane and bush sit at world x 0, 4
        // and 8 at height 2400.
        root.transform.position = new Vector3(0f, 2400f, 0f);
        // The copied materials and the instantiated mesh are assets rather than children of root,
        // so destroying root does not free them; they are tracked here and destroyed separately in
        // finally.
        var temporaryMaterials = new List<Material>();
        Mesh temporaryMesh = null;
        try
        {
            // The palm is an empty, tree-named parent over a generically named capsule. The loop
            // below expects wood from this child even though the child's own name says nothing
            // about wood.
            var palm = new GameObject("PalmTree");
            palm.transform.SetParent(root.transform, false);
            var palmCollider = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            palmCollider.name = "GenericCollider";
            palmCollider.transform.SetParent(palm.transform, false);
            // The plane at local x 4 is the target the loop expects to yield Metal at index 1.
            var plane = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            plane.name = "AirportPlane";
            plane.transform.SetParent(root.transform, false);
            plane.transform.localPosition = new Vector3(4f, 0f, 0f);
            // The bush at local x 8 is loop index 2 and must be found without any collider.
            var bush = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            bush.name = "GenericPlantRender";
            bush.transform.SetParent(root.transform, false);
            bush.transform.localPosition = new Vector3(8f, 0f, 0f);
            // Foliage target without a collider: remove the fixture's physical collider and
            // make its mesh explicitly unreadable, matching native vegetation.
            UnityEngine.Object.DestroyImmediate(bush.GetComponent<Collider>());
            // Copying the capsule's shared material before renaming it gives the bush a leaf-named
            // material without renaming the default material that other primitives share.
            var leaves = new Material(bush.GetComponent<Renderer>().sharedMaterial)
            { name = "M_Leaves" };
            temporaryMaterials.Add(leaves);
            bush.GetComponent<Renderer>().sharedMaterial = leaves;
            // A private mesh copy is made so that UploadMeshData(true), which releases the
            // CPU-side data and makes the mesh unreadable, does not touch the built-in capsule
            // mesh.
            temporaryMesh = UnityEngine.Object.Instantiate(bush.GetComponent<MeshFilter>().sharedMesh);
            bush.GetComponent<MeshFilter>().sharedMesh = temporaryMesh;
            temporaryMesh.UploadMeshData(true);
            Verify(!temporaryMesh.isReadable, "Foliage fixture must exercise material-only unreadable visual targeting");

            // Local material names take precedence over parent object names.
            var metal = new GameObject("GenericSurface");
            metal.transform.SetParent(palm.transform, false);
            // Only the name differs from the leaf material, so the result below depends on the
            // material name alone.
            var metalMaterial = new Material(leaves) { name = "M_Metal" };
            temporaryMaterials.Add(metalMaterial);
            var metalRenderer = metal.AddComponent<MeshRenderer>();
            metalRenderer.sharedMaterial = metalMaterial;
            // This renderer sits under the tree-named palm, yet its metal material name must win.
            Verify(HarvestTargets.GetMaterial(metalRenderer) == BuildMaterial.Metal,
                "Local metal material must precede Tree parent name");
            var wood = new GameObject("GenericSurface");
            // The mirror case: a wood material under the metal-classified plane must still yield
            // Wood.
            wood.transform.SetParent(plane.transform, false);
            var woodMaterial = new Material(leaves) { name = "M_Wood" };
            temporaryMaterials.Add(woodMaterial);
            var woodRenderer = wood.AddComponent<MeshRenderer>();
            woodRenderer.sharedMaterial = woodMaterial;
            Verify(HarvestTargets.GetMaterial(woodRenderer) == BuildMaterial.Wood,
                "Local wood material must precede Plane parent name");

            // The fixtures were moved after creation, so transforms are synced before any raycast
            // is made.
            Physics.SyncTransforms();
            HarvestTargets.Reset();
            string firstKey = null;
            // Each pass casts from 3 m in front of one fixture toward +z with 6 m reach. Index 0
            // hits the palm (Wood), 1 the plane (Metal) and 2 the bush (Wood).
            for (var index = 0; index < 3; index++)
            {
                // For example, index 1 gives the origin (4, 2400, -3), which lies 3 m in front of
                // the plane at (4, 2400, 0).
                var cameraOrigin = root.transform.position + new Vector3(index * 4f, 0f, -3f);
                Verify(HarvestTargets.TryAim(
                        new Ray(cameraOrigin, Vector3.forward), 6f, out var hit, cameraOrigin),
                    "Harvest target " + index);
                Verify(hit.material == (index == 1 ? BuildMaterial.Metal : BuildMaterial.Wood),
                    "Harvest resource " + index);
                // ValidatePoint recasts from the same camera origin, as the authority side would,
                // and must land on the same TargetId as the aimed hit.
                Verify(HarvestTargets.ValidatePoint(cameraOrigin, hit, 6f, out var authorityHit)
                        && authorityHit.TargetId == hit.TargetId,
                    "Authority hit and target roundtrip " + index);
                var hitKey = HarvestTargets.PatchKey(hit);
                // The depletion key must be 64 characters long and identical for the client hit
                // and the authority hit, so either side can look up the same patch.
                Verify(hitKey?.Length == 64 && hitKey == HarvestTargets.PatchKey(authorityHit),
                    "Stable host-migration harvest key " + index);
                if (index == 2)
                {
                    // The bush has no collider and an unreadable mesh, so the hit must be flagged
                    // approximate and must reference the bush's own renderer.
                    Verify(hit.approximate
                            && ReferenceEquals(hit.renderer, bush.GetComponent<Renderer>()),
                        "Material-only unreadable foliage must use bounded visual fallback");
                }
                if (index == 0)
                {
                    firstKey = hitKey;
                    // The copy drops the collider and points at the palm capsule's renderer
                    // instead, so identity and key must come from the shared palm hierarchy rather
                    // than from the collider.
                    var visualOnly = hit;
                    visualOnly.collider = null;
                    visualOnly.renderer = palmCollider.GetComponent<Renderer>();
                    Verify(HarvestTargets.SameTarget(visualOnly, hit)
                            && visualOnly.TargetId == hit.TargetId,
                        "Collider and visual surface share a logical resource identity");
                    Verify(hitKey == HarvestTargets.PatchKey(visualOnly),
                        "Collider/visual depletion keys agree");
                    // The duplicate has the same local pose but a new Unity instance, so its
                    // TargetId differs while its key must match. After a 0.1 m shift the key must
                    // change, which ties the key to placement rather than to the instance.
                    var duplicate = UnityEngine.Object.Instantiate(palm, root.transform, false);
                    try
                    {
                        var duplicated = hit;
                        duplicated.collider = duplicate.GetComponentInChildren<Collider>();
                        Verify(duplicated.TargetId != hit.TargetId
                                && HarvestTargets.PatchKey(duplicated) == hitKey,
                            "Reloaded scenery retains depletion despite a different Unity instance ID");
                        duplicate.transform.position += Vector3.right * 0.1f;
                        Verify(HarvestTargets.PatchKey(duplicated) != hitKey,
                            "Separate scenery anchors do not share depletion");
                    }
                    finally { UnityEngine.Object.DestroyImmediate(duplicate); }

                    // An LODGroup under the palm, holding a generically named renderer, must
                    // resolve to the same target and key as the palm's physical collider.
                    var lodGroup = new GameObject("Visual LOD group");
                    lodGroup.transform.SetParent(palm.transform, false);
                    lodGroup.AddComponent<LODGroup>();
                    var lodVisual = new GameObject("Generic LOD surface");
                    lodVisual.transform.SetParent(lodGroup.transform, false);
                    visualOnly.renderer = lodVisual.AddComponent<MeshRenderer>();
                    Verify(HarvestTargets.SameTarget(visualOnly, hit)
                            && visualOnly.TargetId == hit.TargetId,
                        "LOD visuals and separate prefab colliders share resource depletion identity");
                    Verify(hitKey == HarvestTargets.PatchKey(visualOnly),
                        "LOD and physical depletion keys agree");
                }
            }
            // Two unit cubes at x 12 overlap along z: A spans z -0.5 to 0.5 and B spans -0.7 to
            // 0.3, so B's front face is closer to the camera at z -3.
            var targetA = GameObject.CreatePrimitive(PrimitiveType.Cube);
            targetA.name = "WoodTargetA";
            targetA.transform.SetParent(root.transform, false);
            targetA.transform.localPosition = new Vector3(12f, 0f, 0f);
            var targetB = GameObject.CreatePrimitive(PrimitiveType.Cube);
            targetB.name = "MetalTarget";
            targetB.transform.SetParent(root.transform, false);
            targetB.transform.localPosition = new Vector3(12f, 0f, -0.2f);
            Physics.SyncTransforms();
            var adjacentRay = new Ray(
                root.transform.position + new Vector3(12f, 0f, -3f), Vector3.forward);
            // Collider.Raycast tests only A's collider, so it yields A's surface point even though
            // B is in front. That point serves as the claimed click.
            Verify(targetA.GetComponent<Collider>().Raycast(
                    adjacentRay, out var adjacentHit, 6f),
                "Expected wood surface oracle");
            var adjacentClick = new HarvestHit
            {
                collider = targetA.GetComponent<Collider>(), point = adjacentHit.point,
                normal = adjacentHit.normal, material = BuildMaterial.Wood
            };
            // The authority recast hits B first, so a click claiming A's point must be rejected.
            Verify(!HarvestTargets.ValidatePoint(
                    adjacentRay.origin, adjacentClick, 6f, out _),
                "A different nearby metal surface cannot validate a camera-selected wood target");
            // With B renamed to a wood name the rejection must still hold, so matching material
            // alone is not enough to accept a hit.
            targetB.name = "WoodTargetB";
            Verify(!HarvestTargets.ValidatePoint(
                    adjacentRay.origin, adjacentClick, 6f, out _),
                "Adjacent wood objects cannot validate as the same target merely because their materials match");
            // The blocker sits at z -1.5, between the camera at z -3 and the metal plane at z 0,
            // and its name matches no expected resource.
            var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.name = "OpaqueStoneBlocker";
            blocker.transform.SetParent(root.transform, false);
            blocker.transform.localPosition = new Vector3(4f, 0f, -1.5f);
            Physics.SyncTransforms();
            Verify(!HarvestTargets.TryAim(
                    new Ray(root.transform.position + new Vector3(4f, 0f, -3f), Vector3.forward),
                    6f, out _, root.transform.position + new Vector3(4f, 0f, -3f)),
                "Unknown solid must occlude metal harvesting");
            // Verify is passed in so the saturated-ray assertions are included in the PASS count.
            CheckSaturatedHarvestAim(root.transform, Verify);

            // The world starts with no resources, and player 1 harvests the same 64-character key
            // ten times to exhaust it.
            var migrationWorld = new BuildWorld(new WorldOptions { InitialResources = 0 });
            var migratedKey = new string('a', 64);
            for (var index = 0; index < 10; index++)
                Verify(migrationWorld.TryHarvest(
                    1, migratedKey, BuildMaterial.Wood, out _, out _),
                    "Deplete migration fixture");
            var migratedSnapshot = migrationWorld.Snapshot();
            // The snapshot goes through real JSON serialization inside a full BuildState, as it
            // would when moving to another authority.
            var migratedState = BuildSerializer.Deserialize<BuildState>(
                BuildSerializer.Serialize(new BuildState { Full = true, World = migratedSnapshot }))!;
            var migrationDestination = new BuildWorld(new WorldOptions { InitialResources = 0 });
            // In the new world, player 2 must be refused on the exhausted key, and player 1 must
            // still hold the 100 wood the ten harvests granted.
            Verify(migrationDestination.ApplySnapshot(migratedState.World, out _)
                && !migrationDestination.TryHarvest(
                    2, migratedKey, BuildMaterial.Wood, out _, out _)
                && migrationDestination.EnsurePlayer(1).Wood == 100,
                "Real JSON state preserves exhaustion and inventories on another authority");
            // Equality after the round-trip shows that serialization kept the patches unchanged.
            Verify(BuildSession.HarvestEqual(
                    migratedSnapshot.HarvestPatches, migratedState.World.HarvestPatches),
                "Unchanged depletion is omitted from ordinary structure deltas");
            // Changing one patch's Used count must make HarvestEqual report a difference.
            migratedState.World.HarvestPatches[0].Used = 99;
            Verify(!BuildSession.HarvestEqual(
                    migratedSnapshot.HarvestPatches, migratedState.World.HarvestPatches),
                "Changed depletion is included in the next structure delta");

            // Creative and normal sessions use different material stack caps.
            var expectedCap = session.Creative ? 999 : 500;
            Verify(session.World.Options.ResourceCap == expectedCap,
                "Native session applies the material stack cap for its mode");
            // Every stack starts two below the cap; for example, in normal mode the cap is 500, so
            // a stack starts at 498 and a harvest can add only 2.
            var cappedWorld = new BuildWorld(new WorldOptions
            {
                ResourceCap = expectedCap, InitialResources = expectedCap - 2
            });
            foreach (var capMaterial in new[]
            {
                BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal
            })
            {
                // Each material gets its own key, built from 'a' offset by the enum value, so the
                // three materials deplete separate patches.
                var capPatch = new string((char)('a' + (int)capMaterial), 64);
                Verify(cappedWorld.TryHarvest(
                        1, capPatch, capMaterial, out var granted, out _)
                    && granted == 2
                    && cappedWorld.EnsurePlayer(1).Get(capMaterial) == expectedCap,
                    "Harvest only grants room remaining in the material stack");
                // With the stack full the harvest is refused and the patch's Used stays at 2, so
                // only the amount actually granted is taken from the allowance.
                Verify(!cappedWorld.TryHarvest(
                        1, capPatch, capMaterial, out var cappedGrant, out _)
                    && cappedWorld.Snapshot().HarvestPatches
                        .Single(p => p.Key == capPatch).Used == 2,
                    "A full material stack preserves the remaining harvest allowance");
            }
        }
        finally
        {
            // Destroying root removes every fixture child, including any LOD objects added under
            // the palm; the mesh and materials are then destroyed on their own.
            UnityEngine.Object.DestroyImmediate(root);
            if (temporaryMesh) UnityEngine.Object.DestroyImmediate(temporaryMesh);
            foreach (var material in temporaryMaterials) UnityEngine.Object.DestroyImmediate(material);
            HarvestTargets.Reset();
        }

        // The pass count comes from Verify, and the scene description from HarvestTargets is
        // appended to it.
        return $"PASS harvesting: {checks} classification/physical/visual/authority/identity/occlusion checks; " +
               HarvestTargets.DescribeScene();
    }

    /// <summary>
    /// Stacks 34 thin boxes on one ray at 0.25 + index × 0.025 m (0.25 to 1.075 m), alternating
    /// triggers with non-trigger preview build pieces. Behind them sit a real solid at 1.5 m, a
    /// wood trigger at 2 m and a metal solid at 2.5 m. That makes 37 colliders on the ray, more
    /// than the 32-entry buffer, so the checks show that near, ignored hits do not hide the farther
    /// results.
    /// </summary>
    private static void CheckSaturatedHarvestAim(
        Transform root, Action<bool, string> verify)
    {
        var cameraOrigin = root.position + new Vector3(16f, 0f, -3f);
        var ray = new Ray(cameraOrigin, Vector3.forward);
        BoxCollider Surface(string name, float distance, bool trigger)
        {
            var surface = new GameObject(name);
            surface.transform.SetParent(root, false);
            surface.transform.position = ray.GetPoint(distance);
            var collider = surface.AddComponent<BoxCollider>();
            // The boxes are 0.018 m deep and spaced 0.025 m apart, so neighbouring slabs do not
            // overlap.
            collider.size = new Vector3(0.4f, 0.4f, 0.018f);
            collider.isTrigger = trigger;
            return collider;
        }
        for (var index = 0; index < 34; index++)
        {
            var trigger = index % 2 == 0;
            var collider = Surface("GenericCollider", .25f + index * .025f, trigger);
            // Odd indices are solid but tagged as preview pieces; together with the even-index
            // triggers they make up the ignored hits.
            if (!trigger) collider.gameObject.AddComponent<BuildPieceTag>().Preview = true;
        }
        var realSolid = Surface("GenericCollider", 1.5f, false);
        var wood = Surface("WoodTarget", 2f, true);
        var metal = Surface("MetalTarget", 2.5f, false);
        Physics.SyncTransforms();
        // The buffer holds 32 results, fewer than the 37 colliders on the ray, so the raw query
        // must come back full.
        var saturatedHits = new RaycastHit[32];
        verify(
            Physics.RaycastNonAlloc(
                ray, saturatedHits, 6f, ~0, QueryTriggerInteraction.Collide)
            == saturatedHits.Length,
            "Dense mixed-trigger harvest ray saturates the query buffer");
        // The real solid at 1.5 m lies in front of the wood trigger at 2 m, so both the aim and
        // the point-based authority check must fail.
        verify(
            !HarvestTargets.TryAim(ray, 6f, out _, cameraOrigin)
            && !HarvestTargets.ValidatePoint(
                cameraOrigin, ray.GetPoint(2f), 6f, out _),
            "A real solid behind dense ignored hits still blocks camera and authority harvest");

        // With the solid disabled, the wood trigger at 2 m becomes the nearest recognized target
        // behind all 34 ignored boxes.
        realSolid.enabled = false;
        Physics.SyncTransforms();
        verify(HarvestTargets.TryAim(ray, 6f, out var triggerHit, cameraOrigin)
               && ReferenceEquals(triggerHit.collider, wood)
               && triggerHit.material == BuildMaterial.Wood,
            "A recognized trigger remains the closest harvest target on the dense ray");
        verify(HarvestTargets.ValidatePoint(
                   cameraOrigin, triggerHit, 6f, out var revalidatedTrigger)
               && ReferenceEquals(revalidatedTrigger.collider, wood),
            "A saturated authority recast validates the same recognized trigger");

        // With the wood trigger disabled as well, the metal box at 2.5 m must still be reached.
        wood.enabled = false;
        Physics.SyncTransforms();
        verify(HarvestTargets.TryAim(ray, 6f, out var solidHit, cameraOrigin)
               && ReferenceEquals(solidHit.collider, metal)
               && solidHit.material == BuildMaterial.Metal,
            "The solid target behind disabled and ignored triggers remains reachable");
    }

    /// <summary>
    /// For each catalog definition, builds a piece at the default cell and fetches its render and
    /// collision meshes. The collision mesh is placed as a MeshCollider at height 2200, and up to
    /// the first 30 triangles are probed. A probe casts from 0.15 m outside the triangle's centroid
    /// back along its normal over 0.3 m, and one hit is enough. The catalog must load more than 100
    /// definitions and include all three material indices.
    /// </summary>
    public static string SourceCheck()
    {
        var assets = 0;
        var collisions = 0;
        var vertices = 0;
        var materialCounts = new int[3];
        foreach (var definition in SourceBuildingAssets.All)
        {
            // Kind and Material are stored as integers and cast to the enums; the mask and
            // EditCode select the edited variant.
            var shape = new PieceSpec(default, (PieceKind)definition.Kind, 0,
                (BuildMaterial)definition.Material, definition.Mask)
            {
                EditCode = definition.EditCode
            };
            Check(SourceBuildingAssets.TryRender(shape, out var render, out var materials),
                $"Original render missing: {definition.Model}");
            Check(SourceBuildingAssets.TryCollision(shape, out var collider),
                $"Original collision missing: {definition.Model}");
            var probe = new GameObject("Source shape regression " + definition.Model);
            try
            {
                Check(render.vertexCount > 0 && render.triangles.Length > 0 && materials.Length > 0,
                    $"Invalid source render {definition.Model}");
                vertices += render.vertexCount;
                probe.transform.position = new Vector3(0f, 2200f, 0f);
                probe.layer = LayerMask.NameToLayer("Map");
                var solid = probe.AddComponent<MeshCollider>();
                solid.sharedMesh = collider;
                Physics.SyncTransforms();
                var points = collider.vertices;
                var triangles = collider.triangles;
                bool reachable = false;
                // The bound of i < 90 limits probing to the first 30 triangles.
                for (var i = 0; i < triangles.Length && i < 90; i += 3)
                {
                    var p = points[triangles[i]];
                    var q = points[triangles[i + 1]];
                    var r = points[triangles[i + 2]];
                    var normal = Vector3.Cross(q - p, r - p);
                    // Degenerate triangles are skipped: a cross product whose squared length is
                    // below 0.0001 means a triangle area below 0.005.
                    if (normal.sqrMagnitude < 0.0001f)
                        continue;
                    normal.Normalize();
                    // The centroid is in mesh space; the probe has no rotation or scale, so adding
                    // its position converts the centroid to world space.
                    var start = (p + q + r) / 3f + probe.transform.position;
                    // The ray starts 0.15 m in front of the face and extends 0.15 m beyond it, so
                    // a face that can be hit from its normal side counts as reachable.
                    if (solid.Raycast(new Ray(start + normal * 0.15f, -normal), out _, 0.3f))
                    {
                        reachable = true;
                        break;
                    }
                }
                Check(reachable, $"Source shape collider faces unusable: {definition.Model}");
                collisions++;
                assets++;
                // Material is used directly as an index, so it must be 0, 1 or 2.
                materialCounts[definition.Material]++;
            }
            finally
            {
                // The probe and both meshes are destroyed after each definition, including one
                // that fails, so the catalog loop leaves no objects behind.
                UnityEngine.Object.DestroyImmediate(probe);
                UnityEngine.Object.DestroyImmediate(render);
                UnityEngine.Object.DestroyImmediate(collider);
            }
        }
        Check(assets > 100, "Original building catalog was not loaded");
        Check(materialCounts[0] > 0 && materialCounts[1] > 0 && materialCounts[2] > 0,
            "All three source building materials are required");

        // Both skinned tool models are instantiated without a parent and must contain at least one
        // renderer.
        foreach (var tool in new[] { "Default_Mark_III_Axe", "SK_Blueprint_Paper" })
        {
            Check(FortniteModelLoader.TryInstantiate(tool, null, out var model),
                $"Original tool failed: {tool}");
            try { Check(model.GetComponentsInChildren<Renderer>().Length > 0, "Original tool renderer missing"); }
            finally { UnityEngine.Object.DestroyImmediate(model); }
        }
        return $"PASS source assets: {assets} original edit definitions; " +
               $"{collisions} physics cases; {vertices} render vertices; both original skinned tools";
    }

    /// <summary>
    /// Places a 4 × 4 × 0.2 m box 1.5 m behind a far-off probe origin. It asks ToolCameraRig for a
    /// safe distance along back with radius 0.18 and a 2.68 m maximum. The solid wall (front face
    /// near 1.4 m) must stop the camera between 0.5 and 1.5 m, a trigger must leave the full 2.68
    /// m, and the Map layer must obstruct like Default.
    /// </summary>
    public static string CameraCheck()
    {
        var checks = 0;
        var probes = new List<GameObject>();
        // The origin is placed well away from the playable map so that only the probe wall lies
        // behind it.
        var probeOrigin = new Vector3(5000f, 2000f, 5000f);
        try
        {
            var wall = new GameObject("Isolated Default-layer camera obstruction");
            probes.Add(wall);
            wall.layer = 0;
            wall.transform.position = probeOrigin + Vector3.back * 1.5f;
            var collider = wall.AddComponent<BoxCollider>();
            collider.size = new Vector3(4f, 4f, 0.2f);
            Physics.SyncTransforms();
            var distance = ToolCameraRig.FindSafeDistance(
                probeOrigin, 0.18f, Vector3.back, 2.68f, Character.localCharacter);
            Check(distance is > 0.5f and < 1.5f,
                "Camera must stop before Default-layer airport-like wall");
            checks++;

            collider.isTrigger = true;
            Physics.SyncTransforms();
            distance = ToolCameraRig.FindSafeDistance(
                probeOrigin, 0.18f, Vector3.back, 2.68f, Character.localCharacter);
            Check(Mathf.Abs(distance - 2.68f) < 0.001f, "Trigger must not squeeze camera");
            checks++;

            collider.isTrigger = false;
            wall.layer = LayerMask.NameToLayer("Map");
            if (wall.layer < 0) wall.layer = 0;
            Physics.SyncTransforms();
            distance = ToolCameraRig.FindSafeDistance(
                probeOrigin, 0.18f, Vector3.back, 2.68f, Character.localCharacter);
            Check(distance is > 0.5f and < 1.5f, "Map structure still obstructs camera");
            checks++;

            var character = Character.localCharacter;
            if (character)
            {
                // Inactive children are included so that every collider on the local character
                // counts as its own and never as an obstruction.
                foreach (var ownCollider in character.GetComponentsInChildren<Collider>(true))
                {
                    Check(!SceneObstruction.IsSolid(ownCollider, character),
                        "Local rig/item must not obstruct own camera");
                    checks++;
                }
            }
            return $"PASS camera solids: {checks} Default/Map/trigger/own-rig checks";
        }
        finally
        {
            foreach (var probe in probes) if (probe) UnityEngine.Object.DestroyImmediate(probe);
            // Transforms are synced after the probes are destroyed so later queries do not see the
            // removed wall.
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Requires an initialized authoritative session with a local character and a readable JSON
    /// snapshot; otherwise it throws. Only the in-memory copy is adjusted before it is applied; the
    /// backup file is never rewritten.
    /// </summary>
    public static string RestoreLabWorld(BuildSession session, string path)
    {
        if (!session.Initialized || !session.Network.IsAuthority || !Character.localCharacter)
            throw new InvalidOperationException(
                "Load the private lab scene before restoring test structures");
        var original = BuildSerializer.Deserialize<WorldSnapshot>(File.ReadAllText(path));
        if (original?.Pieces == null) throw new InvalidDataException("Invalid lab world backup");

        // Pieces whose stored max health differs from the current rules keep their health
        // ratio under the current maximum; pending timers are shifted onto this world's clock.
        var clockDelta = session.World.Now - original.Now;
        var migratedLegacyScale = 0;
        foreach (var piece in original.Pieces)
        {
            var expected = BuildRules.MaxHealth(piece.Spec);
            if (piece.MaxHealth != expected)
            {
                // Example: a stored 200 of 400 under a current maximum of 300 keeps a ratio of 0.5
                // and becomes 150. A stored maximum of 0 restores full health, and Clamp01 caps
                // any health above the old maximum.
                var healthRatio = piece.MaxHealth > 0
                    ? Mathf.Clamp01(piece.Health / piece.MaxHealth) : 1f;
                piece.MaxHealth = expected;
                piece.Health = expected * healthRatio;
                migratedLegacyScale++;
            }
            if (piece.ConstructionDuration > 0f) piece.ConstructionStartedAt += clockDelta;
            if (piece.IsCollapsePending) piece.CollapseDueTime += clockDelta;
        }
        original.Now = session.World.Now;

        // A rejected snapshot throws with the world's reason; Reconcile then runs only after a
        // successful apply.
        if (!session.World.ApplySnapshot(original, out var reason))
            throw new InvalidDataException(reason);
        session.Reconcile();
        return $"Restored {session.World.Pieces.Count} lab structures; {migratedLegacyScale} " +
               $"legacy shape health caps migrated; original backup preserved";
    }

    /// <summary>
    /// For each distinct model whose material index is 1, fetches the Brick render and inspects the
    /// submeshes whose material name has the Brick prefix. Each triangle's integer UV.x is its
    /// texture layer: all three vertices must share it, it must be 0 or 2, and the bound texture
    /// must match that layer. At least 30 models and more than 1000 floor-layer triangles are
    /// required, plus exactly 261 lifecycle profiles.
    /// </summary>
    public static string FloorMaterialCheck()
    {
        var checked_ = 0;
        var layered = 0;
        var floorLayerTriangles = 0;
        var seen = new HashSet<string>();
        foreach (var definition in SourceBuildingAssets.All)
        {
            // The seen set keeps each model from being checked more than once across definitions
            // that share it.
            if (definition.Material != 1 || !seen.Add(definition.Model)) continue;
            Check(SourceBuildingAssets.TryRender(
                    new PeakFortnite.Core.PieceSpec(default, (PeakFortnite.Core.PieceKind)definition.Kind, 0,
                        PeakFortnite.Core.BuildMaterial.Brick, definition.Mask)
                    { EditCode = definition.EditCode },
                    out var render, out var materials),
                "Brick source render missing");
            try
            {
                var uv = render.uv;
                // Materials are indexed by submesh below, so the two counts must match.
                Check(materials.Length == render.subMeshCount,
                    "Brick material slots must follow source submeshes");
                for (var sub = 0; sub < render.subMeshCount; sub++)
                {
                    var material = materials[sub];
                    if (!material.name.StartsWith("Brick_lvl1_Static_INST", StringComparison.Ordinal))
                        continue;
                    // The _BaseMap texture is used when the shader has one; otherwise the main
                    // texture is used.
                    var texture = material.HasProperty("_BaseMap")
                        ? material.GetTexture("_BaseMap") : material.mainTexture;
                    Check(texture != null, "Brick material texture missing");
                    var triangles = render.GetTriangles(sub);
                    for (var i = 0; i < triangles.Length; i += 3)
                    {
                        // Example: a UV.x of 2.3 floors to layer 2 and needs the floor texture;
                        // 0.7 floors to layer 0 and needs the base brick texture.
                        var layer = Mathf.FloorToInt(uv[triangles[i]].x);
                        Check(Mathf.FloorToInt(uv[triangles[i + 1]].x) == layer
                            && Mathf.FloorToInt(uv[triangles[i + 2]].x) == layer,
                            "Source triangle crosses native texture layer");
                        Check(layer == 0 || layer == 2, "Unknown source brick texture layer");
                        Check(texture.name == (layer == 2
                            ? "BrickT1_Floor_D.png" : "BrickT1_D.png"),
                            "Wrong original texture atlas for source triangle");
                        if (layer == 2) floorLayerTriangles++;
                        layered++;
                    }
                }
                checked_++;
            }
            finally { UnityEngine.Object.DestroyImmediate(render); }
        }
        Check(checked_ >= 30 && floorLayerTriangles > 1000,
            "Brick floor atlas fixture must exercise native source geometry");
        Check(PeakFortnite.Core.SourceLifecycleProfiles.Count == 261,
            "All exact shape lifecycle profiles must be loaded");
        return $"PASS brick source texture layers: {checked_} models, {layered} native triangles, " +
               $"{floorLayerTriangles} floor-atlas triangles; {PeakFortnite.Core.SourceLifecycleProfiles.Count} lifecycle profiles";
    }

    /// <summary>
    /// Edits a synthetic wood piece for each of the 4 kinds and 4 rotations, 16 in all, at cell
    /// (200, 500, 200). Ids run from 20000 to 20015 (20000 + kind × 4 + rotation). The accepted
    /// front/back view mappings are summed, and the edit surface is disposed at the end.
    /// </summary>
    public static string EditCheck(BuildSession session)
    {
        var start = new GridCell(200, 500, 200);
        var accepted = 0;
        using (var edit = new EditSurface(session))
            for (var kind = 0; kind < 4; kind++)
                for (var rotation = 0; rotation < 4; rotation++)
                {
                    var id = 20000 + kind * 4 + rotation;
                    edit.Begin(new BuildPiece
                    {
                        Id = id, OwnerId = 1,
                        Spec = new PieceSpec(start, (PieceKind)kind, rotation,
                            BuildMaterial.Wood, -1),
                        Health = 150f, MaxHealth = 150f
                    });
                    accepted += edit.ValidateViewMapping();
                    edit.End();
                }
        return $"PASS in-world edit perspective: {accepted} front/back cell mappings across all pieces and rotations";
    }

    public static string AudioCheck()
    {
        // The audio folder is resolved next to the assembly that holds FortniteAudio, so the files
        // must be staged beside the plugin.
        var root = Path.Combine(Path.GetDirectoryName(
            typeof(FortniteAudio).Assembly.Location)!, "assets", "audio");
        if (!Directory.Exists(root)) throw new InvalidOperationException(
            "Source audio is not staged in the lab");
        var checked_ = 0;
        foreach (var file in Directory.GetFiles(root, "*.wav"))
        {
            var clip = FortniteAudio.ReadPcmWave(file);
            try
            {
                Check(clip.samples > 0 && clip.channels >= 1 && clip.channels <= 2,
                    "Audio frames/channels");
                // At most 4096 interleaved floats are read; for example, 1000 stereo frames give
                // 2000 values.
                var samples = new float[Math.Min(clip.samples * clip.channels, 4096)];
                Check(clip.GetData(samples, 0), "Audio samples readable");
                foreach (var value in samples)
                    Check(!float.IsNaN(value) && !float.IsInfinity(value)
                        && value is >= -1f and <= 1f, "Audio sample range");
                checked_++;
            }
            finally { UnityEngine.Object.Destroy(clip); }
        }
        return $"PASS source audio: {checked_} original converted WAVs load and validate in Unity";
    }

    /// <summary>
    /// Starts from a released state and records the enabled flag of every action. It applies build
    /// mode and checks what is blocked, kept and conditionally reserved, then build-plus-editing
    /// mode, then that Release restores every recorded flag. The finally block re-applies the
    /// controller's real state, in the order Active, PickaxeEquipped, Editing.
    /// </summary>
    public static string InputCheck(BuilderController controller)
    {
        if (!Character.localCharacter || InputSystem.actions == null)
            throw new InvalidOperationException("Enter an offline session first");
        var checks = 0;
        InputIsolation.Release();
        var oldStates = new Dictionary<InputAction, bool>();
        foreach (var map in InputSystem.actions.actionMaps)
            foreach (var action in map.actions) oldStates[action] = action.enabled;
        try
        {
            // Build active, with no pickaxe and no editing, matching the argument order used in
            // finally.
            InputIsolation.Tick(true, false, false);
            foreach (var name in new[] { "UsePrimary", "UseSecondary", "Drop", "Interact",
                "Emote", "Ping", "Scroll", "ScrollBackward", "SelectBackpack", "Hotbar1", "Hotbar4" })
            {
                var action = InputSystem.actions.FindAction(name, false);
                // Actions missing from the asset are skipped and not counted.
                if (action != null) { Check(!action.enabled, $"Build must block {name}"); checks++; }
            }
            foreach (var name in new[] { "Move", "Look", "Jump", "Sprint", "Pause" })
            {
                var action = InputSystem.actions.FindAction(name, false);
                if (action != null)
                {
                    Check(action.enabled == oldStates[action], $"Build must preserve {name}");
                    checks++;
                }
            }
            foreach (var name in new[] { "Crouch", "CrouchToggle", "PushToTalk" })
            {
                var action = InputSystem.actions.FindAction(name, false);
                if (action == null) continue;
                var conflicts = false;
                foreach (var control in action.controls)
                    if (BuildBindings.UsesControl(control, BuildBindingCatalog.Build))
                    {
                        conflicts = true; break;
                    }
                // An action must stay enabled only if it was enabled before and none of its
                // controls is used by the Build catalog; for example, a Crouch key also bound for
                // building must be disabled.
                Check(action.enabled == (oldStates[action] && !conflicts),
                    $"Build reserves only currently conflicting {name}");
                checks++;
            }
            foreach (var definition in BuildBindings.Definitions)
            {
                // The lab's own build actions must keep their recorded state while the game's
                // actions are blocked.
                var action = BuildBindings.GetAction(definition.ActionName);
                Check(action.enabled == oldStates[action], $"Own input remains available: {definition.DisplayName}");
                checks++;
            }
            // The third argument turns on world editing, and movement and look must still match
            // their recorded states.
            InputIsolation.Tick(true, false, true);
            foreach (var name in new[] { "Move", "Look", "Jump" })
            {
                var action = InputSystem.actions.FindAction(name, false);
                if (action != null)
                {
                    Check(action.enabled == oldStates[action], $"World editing must preserve {name}");
                    checks++;
                }
            }
            // Release must put every recorded action back exactly as it was before the check
            // began.
            InputIsolation.Release();
            foreach (var pair in oldStates)
            {
                Check(pair.Key.enabled == pair.Value, $"Must restore {pair.Key.name}");
                checks++;
            }
            return $"PASS actual Unity input isolation: {checks} checks; original action states restored";
        }
        finally
        {
            InputIsolation.Release();
            InputIsolation.Tick(controller.Active, controller.PickaxeEquipped, controller.Editing);
        }
    }

    /// <summary>
    /// The reason becomes the exception message, so it names the first assertion that failed.
    /// </summary>
    private static void Check(bool value, string reason)
    {
        if (!value) throw new InvalidOperationException(reason);
    }
}
