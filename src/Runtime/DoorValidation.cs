/*
 * Runs a validation pass over the native door wall edits and either returns a summary string or
 * throws on the first failed check. It loads the door catalog, keeps the wall definitions whose
 * actor it lists, and checks their counts per material. It then checks interaction key rebinding.
 * Next it builds every door in all four rotations and probes the colliders, native interaction,
 * hinge motion and foreground occlusion from both faces. Each fixture and occluder is destroyed in
 * a finally block and followed by Physics.SyncTransforms, so later raycasts never see stale
 * geometry. Audio source IDs are taken before the fixtures and compared after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakFortnite.Runtime
{
    /// <summary>Real-client contract for native Peak door leaves.</summary>
    static class DoorValidation
    {
        public static string Run()
        {
            int checks = 0;
            // Throws on the first false value, so checks counts only passed assertions and the
            // summary total equals the number of Verify calls that ran.
            Action<bool, string> Verify = delegate(bool value, string message)
            {
                if (!value) throw new InvalidOperationException("Door regression: " + message);
                checks++;
            };
            // Casts back toward the leaf from 2 m out along forward*side, testing only this
            // collider. For side=1 the ray starts at center+forward*2 and must hit within 1 mm of
            // center+forward*0.13, which is half the 0.26 m box depth checked below.
            Action<MeshCollider, int, string> VerifyMetalFace = delegate(MeshCollider collider, int side, string view)
           {
               Vector3 projected = collider.transform.TransformPoint(collider.sharedMesh.bounds.center);
               Vector3 outward = collider.transform.forward * side;
               RaycastHit exposed;
               Verify(collider.Raycast(new Ray(projected + outward * 2f, -outward), out exposed, 4f)
                         && Vector3.Distance(exposed.point, projected + outward * 0.13f) < 0.001f,
                      "metal leaf must contact the original box face 13 cm from its center: " + view);
           };
            int placements = 0;
            int combinations = 0;
            int metalBoxes = 0;
            string path = Path.Combine(FortniteModelLoader.ModelRoot, "building-doors.json");
            Verify(File.Exists(path), "source door catalog is not staged");
            SourceDoorCatalog catalog = BuildSerializer.Deserialize<SourceDoorCatalog>(File.ReadAllText(path));
            Verify(catalog != null && catalog.Version == 1 && catalog.Entries != null, "source door catalog format");
            // Ordinal set, so actor matching is case-sensitive and duplicate catalog entries
            // collapse.
            HashSet<string> catalogued = new HashSet<string>(StringComparer.Ordinal);
            foreach (SourceDoorDefinition entry in catalog.Entries) catalogued.Add(entry.Actor);
            List<SourceBuildDefinition> doors = new List<SourceBuildDefinition>();
            // Indexed directly by definition.Material, so a material value outside 0..2 throws
            // IndexOutOfRangeException instead of a regression message.
            int[] materialCounts = new int[3];
            foreach (SourceBuildDefinition definition in SourceBuildingAssets.All)
            {
                // Only wall-kind definitions whose actor appears in the catalog count as doors.
                if (definition.Kind != (int)PieceKind.Wall || !catalogued.Contains(definition.Actor)) continue;
                doors.Add(definition);
                materialCounts[definition.Material]++;
            }
            // 24 is three materials times eight edits each, which the next check enforces
            // separately.
            Verify(doors.Count == 24, "expected 24 source door edit definitions, found " + doors.Count.ToString());
            Verify(materialCounts[0] == 8 && materialCounts[1] == 8 && materialCounts[2] == 8,
                "all three materials and their mirrored door edits are required");
            using (InputAction interaction = new InputAction(binding: "<Keyboard>/e"))
            {
                // Snapshot taken before any override, so BindingsMatch must go false after the
                // override and true again once it is removed.
                InputBinding[] original = interaction.bindings.ToArray();
                Verify(ToolDoorInteraction.BindingsMatch(interaction, original),
                    "stable interaction bindings reuse the shadow action");
                interaction.ApplyBindingOverride(0, "<Keyboard>/g");
                Verify(!ToolDoorInteraction.BindingsMatch(interaction, original),
                    "a rebound Interact key refreshes the shadow action");
                interaction.RemoveBindingOverride(0);
                Verify(ToolDoorInteraction.BindingsMatch(interaction, original),
                    "restoring Interact recovers the original binding");
            }
            SourceRigidSections doorFrame;
            // doorFrame is read here but only used by the reflected-pixel check at the end.
            Verify(SourceSectionVisuals.TryRead("PBW_W1_Door", out doorFrame), "source door leaf sections are staged");
            // Instance IDs of all audio sources before any fixture exists, for the set comparison
            // after the loop.
            HashSet<int> audioSourcesBefore = AudioSources();
            Vector3 offset = new Vector3(0f, 2300f, 0f);
            foreach (SourceBuildDefinition source in doors)
            {
                // Four placed quarter-turns per edit, so 24 edits give 96 placements when
                // everything passes.
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    PieceSpec spec = new PieceSpec(
                        new GridCell(0, 0, 0), PieceKind.Wall, rotation,
                        (BuildMaterial)source.Material, source.Mask, false) { EditCode = source.EditCode };
                    // Ids start at 800000 and rise with placements, so each fixture gets a
                    // different id.
                    BuildPiece piece = new BuildPiece
                    {
                        Id = 800000 + placements, OwnerId = 1, Spec = spec,
                        MaxHealth = BuildRules.MaxHealth(spec.Material), Health = BuildRules.MaxHealth(spec.Material)
                    };
                    string description = spec.Material + " " + source.Actor + " mask=" + source.Mask
                        + " placed rotation=" + rotation + " mirrored=" + source.Mirror;
                    // Declared outside try so the finally block can destroy a fixture that failed
                    // partway through setup.
                    GameObject fixture = null;
                    try
                    {
                        fixture = PieceVisuals.Create(piece, offset, false, true);
                        BuildDoor door = fixture.GetComponent<BuildDoor>();
                        Verify(door != null, "source leaf not attached: " + description);
                        Collider frame = fixture.GetComponent<Collider>();
                        Collider leaf = door.LeafCollider;
                        Verify(frame != null && leaf != null, "frame/leaf collision missing: " + description);
                        // The leaf's layer bit must be set in TerrainMask; for example layer 9
                        // tests bit 1<<9 = 512.
                        Verify((BuildSession.TerrainMask & (1 << leaf.gameObject.layer)) != 0,
                            "leaf must use climbable/interactable map layer: " + description);
                        Verify(door.NativeInteractible != null && leaf.GetComponent<IInteractible>() == door.NativeInteractible,
                            "native interaction must belong to leaf: " + description);
                        Verify(fixture.GetComponent<IInteractible>() == null,
                            "surrounding frame must not be an interaction target: " + description);
                        Verify(door.NativeInteractible.GetTransform() == leaf.transform && door.NativeInteractible.GetName() == "Door",
                            "native interaction identity: " + description);
                        // The placed and source rotations add modulo 4 in quarter turns; for
                        // example rotation 3 plus source rotation 2 gives 5%4=1, so forward is 90°
                        // about Y, which is +X.
                        Vector3 forward = Quaternion.Euler(0f, ((rotation + source.Rotation) % 4) * 90f, 0f) * Vector3.forward;
                        MeshCollider metalLeaf = null;
                        if (spec.Material == BuildMaterial.Metal)
                        {
                            // The cast assumes a metal leaf uses a MeshCollider; any other
                            // collider type throws InvalidCastException here.
                            metalLeaf = (MeshCollider)leaf;
                            Mesh mesh = metalLeaf.sharedMesh;
                            // The collision mesh must be separate from the rendered leaf mesh,
                            // with 8 vertices and 36 indices, i.e. 12 triangles of one box.
                            Verify(mesh.name == "PBW_M1_Door_collision"
                                   && mesh != leaf.GetComponent<MeshFilter>().sharedMesh
                                   && mesh.vertexCount == 8 && mesh.GetIndexCount(0) == 36u,
                                "metal leaf must use the original single box hull: " + description);
                            // Only the X of the expected local center flips sign for mirrored
                            // edits.
                            Vector3 expectedCenter = new Vector3(
                                source.Mirror ? -0.7167369f : 0.7167369f,
                                1.0813783f,
                                0.012103157f);
                            Verify(Vector3.Distance(mesh.bounds.center, expectedCenter) < 0.00001f
                                   && Vector3.Distance(mesh.bounds.size, new Vector3(1.48f, 2.2157998f, 0.26f)) < 0.00001f,
                                "metal leaf box size and hinge-relative center must match the source: " + description);
                            metalBoxes++;
                        }
                        if (spec.Material == BuildMaterial.Wood)
                        {
                            MeshFilter staticMesh = fixture.GetComponent<MeshFilter>();
                            MeshFilter stockLeafMesh = leaf.GetComponent<MeshFilter>();
                            // References are captured before attaching the section visuals, so the
                            // later checks can compare by identity.
                            Mesh wholeMesh = staticMesh.sharedMesh, stockMesh = stockLeafMesh.sharedMesh;
                            MeshRenderer stockRenderer = leaf.GetComponent<MeshRenderer>();
                            Mesh stockCollision = ((MeshCollider)leaf).sharedMesh;
                            Vector3 original = door.HingeWorldPosition;
                            SourceSectionVisuals wood = SourceSectionVisuals.Attach(fixture, spec, source, 1f);
                            Verify(wood != null, "wood door has source frame sections: " + description);
                            // At partial construction only the frame's static mesh may be swapped;
                            // the leaf mesh, renderer, collision and hinge must stay exactly as
                            // captured.
                            wood.SetConstruction(0.4f);
                            Verify(wood.UsesWallForming
                                   && staticMesh.sharedMesh != wholeMesh && stockLeafMesh.sharedMesh == stockMesh
                                   && stockRenderer.enabled && stockRenderer.gameObject.activeInHierarchy
                                   && stockRenderer.sharedMaterial.name == "Wood_lvl1_Door_Static"
                                   && ((MeshCollider)leaf).sharedMesh == stockCollision
                                   && door.HingeWorldPosition == original,
                                "wood leaf stays fully visible over the original hinge and collision while the frame forms: " + description);
                            // Full construction must put back the very same frame mesh instance
                            // captured before.
                            wood.SetConstruction(1f);
                            Verify(staticMesh.sharedMesh == wholeMesh && stockLeafMesh.sharedMesh == stockMesh
                                   && ((MeshCollider)leaf).sharedMesh == stockCollision && door.HingeWorldPosition == original,
                                "wood frame restores its static mesh around the same original leaf: " + description);
                        }
                        // Each placement is probed from both faces, -1 and +1 along forward.
                        foreach (int side in new[] { -1, 1 })
                        {
                            string view = description + " viewed side=" + side;
                            // Every ApplyState call here passes true as the last argument; the
                            // audio check after the loop covers these state changes.
                            door.ApplyState(false, 1, true);
                            // Physics queries only see the moved leaf transform after the sync, so
                            // each state change is followed by one.
                            Physics.SyncTransforms();
                            if (metalLeaf != null) VerifyMetalFace(metalLeaf, side, view + " closed");
                            Vector3 closedHandle = door.HandleWorldPosition;
                            // The probe starts 2 m from the handle on the viewed side, so a 4 m
                            // ray crosses the doorway and ends 2 m past it.
                            Vector3 probeOrigin = closedHandle + forward * (side * 2f);
                            Ray crossing = new Ray(probeOrigin, -forward * side);
                            Verify(!door.IsOpen && door.NativeInteractible.GetInteractionText() == "Open",
                                "closed native state/text: " + view);
                            RaycastHit frameHit;
                            Verify(!frame.Raycast(crossing, out frameHit, 4f),
                                "source frame must leave the actual door opening clear: " + view);
                            RaycastHit leafHit;
                            Verify(leaf.Raycast(crossing, out leafHit, 4f),
                                "closed source leaf must block the door opening: " + view);
                            RaycastHit callerHit;
                            // This scene-wide query ignores triggers and uses TerrainMask, so the
                            // leaf must be the first hit, ahead of the frame or other geometry.
                            Verify(Physics.Raycast(crossing, out callerHit, 4f,
                                    BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) && callerHit.collider == leaf,
                                "closed opening ray must hit the leaf, not the frame: " + view);
                            BuildDoor found;
                            Verify(BuildDoor.TryFind(crossing, 4f, out found) && found == door,
                                "aimed native door selection: " + view);
                            // 3.5 is the reach passed to every interaction check.
                            Verify(door.CanInteractFrom(probeOrigin, leafHit.point, 3.5f), "exact leaf point must validate: " + view);
                            Vector3 samplePoint;
                            Verify(door.TryVisibleInteractionPoint(probeOrigin, 3.5f, out samplePoint)
                                   && door.CanInteractFrom(probeOrigin, samplePoint, 3.5f), "visible leaf point must roundtrip: " + view);
                            // The sign depends on which side the probe origin is on and must be
                            // exactly -1 or 1.
                            int direction = door.OpeningDirectionFor(probeOrigin);
                            Verify(direction == -1 || direction == 1, "opening sign range: " + view);
                            door.ApplyState(true, direction, true);
                            Physics.SyncTransforms();
                            if (metalLeaf != null) VerifyMetalFace(metalLeaf, side, view + " open");
                            Vector3 openHandle = door.HandleWorldPosition;
                            Vector3 handleMotion = openHandle - closedHandle;
                            Verify(door.IsOpen && door.OpenDirection == direction
                                   && door.NativeInteractible.GetInteractionText() == "Close",
                                "open native state/text: " + view);
                            // With side=1, forward*side points at the viewer, so a handle that
                            // swings away gives a negative dot; it must move more than 0.1 m that
                            // way.
                            Verify(Vector3.Dot(handleMotion, forward * side) < -0.1f, "leaf must swing away from the viewed side: " + view);
                            // This uses its own hit so leafHit is left untouched; the occlusion
                            // block below therefore still has the closed hit point.
                            RaycastHit openHit;
                            Verify(!leaf.Raycast(crossing, out openHit, 4f),
                                "opened leaf must vacate the center of the doorway: " + view);
                            Verify(door.TryVisibleInteractionPoint(probeOrigin, 3.5f, out samplePoint)
                                   && door.CanInteractFrom(probeOrigin, samplePoint, 3.5f),
                                "open leaf remains closable from the doorway: " + view);
                            // Closing reuses the opening direction and must return the handle to
                            // within 0.1 mm of its closed position.
                            door.ApplyState(false, direction, true);
                            Physics.SyncTransforms();
                            Verify(!door.IsOpen && Vector3.Distance(door.HandleWorldPosition, closedHandle) < 0.0001f,
                                "closing must restore the source hinge pose: " + view);
                            // CreatePrimitive gives the cube a BoxCollider; it is centered halfway
                            // between the probe and the closed handle, so it sits in front of the
                            // leaf.
                            GameObject occluder = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            try
                            {
                                occluder.name = "Door interaction foreground obstruction";
                                occluder.transform.position = (probeOrigin + closedHandle) * 0.5f;
                                occluder.transform.localScale = new Vector3(0.8f, 2f, 0.8f);
                                // The blocker is tried on the fixture's own layer and on layer 0,
                                // and all three lookups must reject the door on both.
                                foreach (int wrongLayer in new[] { fixture.layer, 0 })
                                {
                                    occluder.layer = wrongLayer;
                                    Physics.SyncTransforms();
                                    string occluded = view + " blocker layer=" + LayerMask.LayerToName(wrongLayer);
                                    // leafHit still holds the closed-state point, because the open
                                    // check used its own hit variable.
                                    Verify(!door.CanInteractFrom(probeOrigin, leafHit.point, 3.5f),
                                        "foreground geometry must reject exact-point interaction: " + occluded);
                                    Vector3 hidden;
                                    Verify(!door.TryVisibleInteractionPoint(probeOrigin, 3.5f, out hidden),
                                        "foreground geometry must reject all automatic leaf samples: " + occluded);
                                    BuildDoor aimed;
                                    Verify(!BuildDoor.TryFind(crossing, 4f, out aimed),
                                        "foreground geometry must block aimed leaf selection: " + occluded);
                                }
                            }
                            finally
                            {
                                // Destroyed immediately and synced so the next side's raycasts do
                                // not hit it.
                                UnityEngine.Object.DestroyImmediate(occluder);
                                Physics.SyncTransforms();
                            }
                            // Counted once per side, so a full pass gives 192 cases.
                            combinations++;
                        }
                        placements++;
                    }
                    finally
                    {
                        // Runs on success and on failure; DestroyFixture returns at once for a
                        // null fixture.
                        DestroyFixture(fixture);
                        Physics.SyncTransforms();
                    }
                }
            }
            // SetEquals fails if any new audio source appeared during the loop.
            Verify(AudioSources().SetEquals(audioSourcesBefore), "immediate state changes must not create any audio voices");
            string dryMask = LabWallConstructionMask.VerifyReflectedDoorPixels(doorFrame);
            return "PASS doors: " + doors.Count.ToString() + " source edits; " + placements + " placed rotations; "
                + combinations + " front/back cases; " + checks + " geometry/interaction/hinge/occlusion checks; "
                + metalBoxes + " original metal leaf boxes checked closed and open; " + dryMask;
        }

        /// <summary>
        /// Includes inactive objects, so disabled sources also count toward the comparison.
        /// </summary>
        private static HashSet<int> AudioSources()
        {
            HashSet<int> ids = new HashSet<int>();
            foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)) ids.Add(source.GetInstanceID());
            return ids;
        }

        /// <summary>
        /// Clears mesh and material references before destroying the owned assets, then destroys
        /// the generated meshes, then the root.
        /// </summary>
        private static void DestroyFixture(GameObject root)
        {
            if (root == null) return;
            foreach (ImportedModelLifetime imported in root.GetComponentsInChildren<ImportedModelLifetime>(true))
            {
                foreach (MeshCollider collider in imported.GetComponentsInChildren<MeshCollider>(true)) collider.sharedMesh = null;
                foreach (MeshFilter filter in imported.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = null;
                foreach (Renderer renderer in imported.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterials = Array.Empty<Material>();
                foreach (UnityEngine.Object asset in imported.Owned) if (asset != null) UnityEngine.Object.DestroyImmediate(asset);
                imported.Owned.Clear();
            }
            PieceMeshLifetime generated = root.GetComponent<PieceMeshLifetime>();
            if (generated != null)
            {
                // Assumes the root carries a MeshCollider and MeshFilter whenever it has
                // PieceMeshLifetime.
                root.GetComponent<MeshCollider>().sharedMesh = null;
                root.GetComponent<MeshFilter>().sharedMesh = null;
                if (generated.DisplayMesh != null) UnityEngine.Object.DestroyImmediate(generated.DisplayMesh);
                // When collision and display share one mesh, it is destroyed only once.
                if (generated.CollisionMesh != null && generated.CollisionMesh != generated.DisplayMesh)
                    UnityEngine.Object.DestroyImmediate(generated.CollisionMesh);
                generated.DisplayMesh = generated.CollisionMesh = null;
            }
            UnityEngine.Object.DestroyImmediate(root);
        }
    }
}
