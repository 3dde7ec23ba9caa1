/*
 * Runs a self-contained check of how build pieces behave while they are being edited, against a
 * live BuildSession, and returns a PASS summary or throws InvalidOperationException on the first
 * failed check. A temporary wall fixture is created, registered in session.Visuals, and driven
 * through EditSurface Begin/Tick/End cycles. The cycles cover construction ghosts, completion
 * sparkle batches, a doorway replacement and its destruction. Every brick and metal edited wall
 * model is then formed and completed. Local helpers share the check counter and collect every
 * created root, mesh and material into sets. The outer finally destroys all of them and then
 * verifies that the session's world, context and visuals map match what was captured at entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static class EditConstructionValidation
    {
        /// <summary>
        /// Returns a summary string only when every Require passes; any failed check throws. The
        /// fixture ID 970001 must be free on entry, because teardown removes that key
        /// unconditionally.
        /// </summary>
        internal static string Run(BuildSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // The same ID is removed in the finally block, so an occupied key would delete a live
            // entry from the presentation map.
            if (session.Visuals.ContainsKey(970001))
                throw new InvalidOperationException("Edit construction fixture ID is occupied");

            BuildWorld world = session.World;
            // A serialized snapshot taken before any fixture work; teardown compares the world
            // against it text for text.
            string before = BuildSerializer.Serialize(world.Snapshot());
            Vector3 origin = session.Origin;
            bool initialized = session.Initialized;
            string notice = session.Notice;
            // Copied to an array so the teardown comparison sees the original keys and GameObject
            // references, not the map as later mutated.
            KeyValuePair<int, GameObject>[] originalVisuals = session.Visuals.ToArray();
            int checks = 0;
            List<GameObject> roots = new List<GameObject>();
            HashSet<Mesh> meshes = new HashSet<Mesh>();
            HashSet<UnityEngine.Object> assets = new HashSet<UnityEngine.Object>();
            // Every call counts toward the reported total, pass or fail. The thrown message
            // prefixes the note so failures name the failing stage.
            void Require(bool pass, string note)
            {
                checks++;
                if (!pass) throw new InvalidOperationException("Edit construction: " + note);
            }
            // Gathers meshes and ghost materials for disposal. Meshes reported as cached by
            // SourceBuildingAssets or WallForming are skipped so shared assets are never
            // destroyed. Call it again after anything that may spawn geometry; the sets ignore
            // duplicates.
            void Track(GameObject root)
            {
                if (root == null) return;
                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                    if (filter.sharedMesh != null &&
                        !SourceBuildingAssets.IsCachedMesh(filter.sharedMesh) &&
                        !WallForming.IsCachedMesh(filter.sharedMesh))
                        meshes.Add(filter.sharedMesh);
                foreach (SourceSectionVisuals visuals in
                    root.GetComponentsInChildren<SourceSectionVisuals>(true))
                {
                    var ghost = visuals.ConstructionGhostObject;
                    if (ghost != null)
                        foreach (Material material in
                            ghost.GetComponent<MeshRenderer>().sharedMaterials)
                            if (material != null) assets.Add(material);
                }
            }
            // Each attach must resolve a source definition and return metadata. The disposal flag
            // is set before any construction call can create a ghost.
            SourceSectionVisuals AttachFixture(GameObject root, PieceSpec spec)
            {
                Require(SourceBuildingAssets.TryResolve(spec, out SourceBuildDefinition definition),
                    "original definition resolves");
                var visuals = SourceSectionVisuals.Attach(root, spec, definition, 1f);
                Require(visuals != null, "original section metadata attaches");
                visuals.ImmediateDisposalForValidation = true;
                return visuals;
            }
            // Every created root goes into roots, so the finally block destroys it even if a later
            // check throws.
            GameObject Instantiate(BuildPiece piece)
            {
                GameObject created = PieceVisuals.Create(piece, session.Origin, false, true);
                roots.Add(created);
                Track(created);
                return created;
            }
            // True only when the key is still present and maps to the same object. A replaced or
            // removed entry fails the teardown check.
            bool MapUnchanged(KeyValuePair<int, GameObject> pair)
            {
                return session.Visuals.TryGetValue(pair.Key, out GameObject current) &&
                    current == pair.Value;
            }
            // A renderer counts as visible only when all three visibility switches allow it. A
            // renderer can therefore be hidden while its own enabled flag stays true, which
            // several checks rely on.
            bool IsNormallyRendered(Renderer renderer)
            {
                return renderer != null && renderer.enabled && !renderer.forceRenderingOff &&
                    renderer.gameObject.activeInHierarchy;
            }
            // Declared outside the try so the finally block can dispose it even if construction of
            // the fixture fails.
            EditSurface surface = null;
            try
            {
                var spec = new PieceSpec(new GridCell(200, 1500, 200), PieceKind.Wall,
                    0, BuildMaterial.Wood, -1, false);
                var piece = new BuildPiece
                {
                    Id = 970001,
                    OwnerId = 1,
                    Spec = spec,
                    Health = 150f,
                    MaxHealth = 150f,
                };
                // The fixture is put into the visuals map under its ID before editing begins, so
                // the edit surface can reach the piece through the map.
                GameObject generic = Instantiate(piece);
                session.Visuals.Add(piece.Id, generic);
                var visual = AttachFixture(generic, spec);
                visual.SetConstruction(0.25f);
                // Tracked again because SetConstruction(0.25f) may have just created a ghost whose
                // materials need disposal.
                Track(generic);
                var renderer = generic.GetComponent<MeshRenderer>();
                var filter = generic.GetComponent<MeshFilter>();
                var collider = generic.GetComponent<MeshCollider>();
                // The collision mesh is captured now and compared after the edit cycle to prove
                // that editing left physics untouched.
                var collision = collider.sharedMesh;

                // A renderer belonging to the source actor that is originally
                // disabled must not become visible when the shared edit lease releases.
                var hiddenRenderer = new GameObject("Fixture originally disabled renderer");
                hiddenRenderer.transform.SetParent(generic.transform, false);
                var hiddenMeshRenderer = hiddenRenderer.AddComponent<MeshRenderer>();
                hiddenMeshRenderer.enabled = false;

                // A disjoint source-owned override must likewise not consume the
                // edit owner as if that edit had hidden its separate ownership.
                var forcedHiddenRenderer = new GameObject(
                    "Fixture originally force-hidden renderer");
                forcedHiddenRenderer.transform.SetParent(generic.transform, false);
                var forcedHiddenMeshRenderer = forcedHiddenRenderer.AddComponent<MeshRenderer>();
                forcedHiddenMeshRenderer.forceRenderingOff = true;

                // Begin alone, with no Tick, must already hide every renderer under the fixture,
                // including the two children that were hidden beforehand.
                surface = new EditSurface(session);
                surface.Begin(piece);
                Require(generic.GetComponentsInChildren<Renderer>(true)
                        .All(candidate => !IsNormallyRendered(candidate)),
                    "edit hides the existing structure, ghost and pre-hidden children");
                surface.Tick(false, false);
                // After a Tick, the main renderer is still enabled yet not rendered. The
                // pre-hidden children keep exactly the enabled and forceRenderingOff values they
                // were given.
                Require(!IsNormallyRendered(renderer) && renderer.enabled &&
                    !hiddenMeshRenderer.enabled && forcedHiddenMeshRenderer.enabled &&
                    forcedHiddenMeshRenderer.forceRenderingOff,
                    "pending edit hides the structure without changing renderer-owned enabled states");

                // The ghost reference is captured first. A destroyed UnityEngine.Object compares
                // equal to null, so this check passes only if disabling the component destroys the
                // ghost within this call.
                var firstGhost = visual.ConstructionGhostObject;
                visual.enabled = false;
                Require(firstGhost == null, "disable releases the first ghost");
                visual.enabled = true;
                // Re-enabling and advancing construction while the edit is still active forces a
                // new ghost to be created under an existing edit.
                visual.SetConstruction(0.5f);
                Track(generic);
                var recreatedGhost = visual.ConstructionGhostObject;
                Require(recreatedGhost != null && !IsNormallyRendered(
                        recreatedGhost.GetComponent<MeshRenderer>()),
                    "late ghost creation immediately inherits edit suppression");
                surface.Tick(false, false);
                // End acts as a cancel: the source and the ghost created mid-edit must come back,
                // while the two originally hidden children stay hidden.
                surface.End();
                Require(IsNormallyRendered(renderer) &&
                        IsNormallyRendered(recreatedGhost.GetComponent<MeshRenderer>()) &&
                        !hiddenMeshRenderer.enabled && forcedHiddenMeshRenderer.enabled &&
                        forcedHiddenMeshRenderer.forceRenderingOff,
                    "cancel restores the source and new ghost while preserving both original hidden states");
                Require(collider.enabled && collider.sharedMesh == collision,
                    "editing never changes collision ownership or mesh");

                // The root's position is saved so the finally below can put it back. The
                // completion checks that follow then run with the fixture placed in front of the
                // camera.
                Vector3 originalRootPosition = generic.transform.position;
                Transform cameraTransform = MainCamera.instance != null
                    ? MainCamera.instance.transform
                    : Camera.main?.transform;
                // With no camera the root stays where it is, and the completion checks run at the
                // original position.
                if (cameraTransform != null)
                {
                    // Placed 3 units along the camera's forward vector. The messages below tie the
                    // 20/50 spawn counts to this nearby placement; the per-model loop later
                    // expects smaller, far-tier counts without moving the root.
                    generic.transform.position = cameraTransform.position +
                        cameraTransform.forward * 3f;
                }
                try
                {
                    surface.Begin(piece);
                    visual.BeginConstruction(4f, 1f, true, false);
                    // Completing construction inside an edit must drop the ghost and arm a
                    // WallCompletion with two sprite renderers.
                    visual.SetConstruction(1f);
                    Require(visual.ConstructionGhostObject == null,
                        "construction completion releases the ghost while editing");

                    WallCompletion effect = visual.CompletionEffect;
                    Require(effect != null && effect.BurstSpawnCount == 20 &&
                        effect.FallSpawnCount == 50 && effect.Burst != null && effect.Fall != null,
                        "armed completion creates the two authored nearby sprite batches");
                    Track(generic);
                    Renderer burst = effect.Burst;
                    Renderer fall = effect.Fall;
                    // The completion renderers are created after Begin, yet must be hidden without
                    // waiting for the next Tick.
                    Require(!IsNormallyRendered(burst) && !IsNormallyRendered(fall),
                        "new completion renderers are hidden before the next edit tick");
                    // Sampling at 0.15 keeps both batches enabled. Their own enabled flags being
                    // true while they stay hidden shows that the effect cannot override the edit
                    // suppression.
                    effect.SampleForCapture(0.15f);
                    Require(burst.enabled && fall.enabled && !IsNormallyRendered(burst) &&
                        !IsNormallyRendered(fall),
                        "updating live completion sprites cannot reveal them through the edit lease");
                    surface.End();
                    // After End, the live sprites are shown, the ghost stays gone, and the
                    // pre-hidden children stay hidden.
                    Require(IsNormallyRendered(renderer) && IsNormallyRendered(burst) &&
                        IsNormallyRendered(fall) && !hiddenMeshRenderer.enabled &&
                        forcedHiddenMeshRenderer.forceRenderingOff &&
                        visual.ConstructionGhostObject == null,
                        "cancel reveals live completion sprites without resurrecting the construction ghost");
                    surface.Begin(piece);
                    Require(!IsNormallyRendered(burst) && !IsNormallyRendered(fall),
                        "re-entry suppresses already existing completion renderers");
                    // At 0.45 the burst batch has expired and disabled itself while the fall batch
                    // is still active and must remain hidden.
                    effect.SampleForCapture(0.45f);
                    Require(effect.ActiveBurst == 0 && effect.ActiveFall > 0 &&
                        !burst.enabled && fall.enabled && !IsNormallyRendered(burst) &&
                        !IsNormallyRendered(fall),
                        "burst expires independently while the active fall remains hidden");
                    surface.End();
                    // End restores only renderers that are still alive; the expired burst stays
                    // hidden.
                    Require(!IsNormallyRendered(burst) && IsNormallyRendered(fall),
                        "ending edit restores only the sprite batch that is still alive");
                    // Stopped before the root is moved back, so no sprites remain running at the
                    // camera position.
                    effect.Stop();
                }
                finally
                {
                    generic.transform.position = originalRootPosition;
                }

                // A second edit on the same piece, followed by swapping in a geometry-changed
                // replacement with a fixed edit mask.
                surface.Begin(piece);
                var editedPiece = piece.Copy();
                editedPiece.Spec.EditMask = 493;
                // GeometryVersion is bumped so the replacement counts as new geometry for the same
                // piece ID.
                editedPiece.GeometryVersion += 1;
                GameObject doorway = Instantiate(editedPiece);
                SourceSectionVisuals doorwayVisuals = AttachFixture(doorway, editedPiece.Spec);
                doorwayVisuals.SetConstruction(0.25f);
                Track(doorway);
                var leafDoor = doorway.GetComponent<BuildDoor>();
                Require(leafDoor != null && leafDoor.LeafCollider != null,
                    "replacement includes an original door leaf");
                var leafRenderer = leafDoor.LeafCollider.GetComponent<Renderer>();
                // The leaf is checked before the map swap, so the later suppression is
                // attributable to the edit surface.
                Require(IsNormallyRendered(leafRenderer), "the replacement leaf begins visible");
                // Replacing the map entry under the edited ID and then ticking shows that Tick
                // hides whatever object the map currently holds for the piece, not only the root
                // seen at Begin.
                session.Visuals[piece.Id] = doorway;
                surface.Tick(false, false);
                Require(doorway.GetComponentsInChildren<Renderer>(true)
                        .All(candidate => !IsNormallyRendered(candidate)),
                    "pending-ack tick suppresses the replacement frame, door leaf and construction ghost");
                var doorwayGhost = doorwayVisuals.ConstructionGhostObject;
                // BeginDestroy must release the hidden ghost and deactivate the door leaf. Both
                // ghost references are checked against Unity's destroyed-object null.
                doorwayVisuals.BeginDestroy(-1f);
                Require(doorwayGhost == null &&
                    doorwayVisuals.ConstructionGhostObject == null,
                    "destruction releases hidden construction ghost");
                Require(!leafRenderer.gameObject.activeInHierarchy,
                    "fatal frame destruction retires the wooden leaf");
                surface.End();
                // After End, the breaking frame is visible, but the deactivated leaf must not be
                // revived.
                Require(IsNormallyRendered(doorway.GetComponent<MeshRenderer>()) &&
                    !IsNormallyRendered(leafRenderer) &&
                    !leafRenderer.gameObject.activeInHierarchy,
                    "ending edit reveals the breaking frame without reviving its retired leaf");
                // These children belong to the first fixture, which left the map at the swap;
                // their hidden states must still be unchanged.
                Require(!hiddenMeshRenderer.enabled && forcedHiddenMeshRenderer.forceRenderingOff,
                    "repeated edit refresh preserves both original hidden states");

                // Nine brick and nine metal model names, 18 in all, compared with ordinal string
                // matching.
                HashSet<string> editedModels = new HashSet<string>(StringComparer.Ordinal)
                {
                    "PBW_B1_WindowC", "PBW_B1_WindowSide", "PBW_B1_Windows",
                    "PBW_B1_HalfWallS", "PBW_B1_DoorC", "PBW_B1_DoorS", "PBW_B1_DoorSide",
                    "PBW_B1_HalfWallDoor", "PBW_B1_HalfWallDoorS",
                    "PBW_M1_WindowC", "PBW_M1_WindowSide", "PBW_M1_Windows", "PBW_M1_HalfWall",
                    "PBW_M1_DoorC", "PBW_M1_DoorS", "PBW_M1_DoorSide", "PBW_M1_HalfWallDoor",
                    "PBW_M1_HalfWallDoorS",
                };
                // Keeps one definition per (Model, Mirror) pair, so each model contributes at most
                // a plain and a reflected variant; 18 models with both forms would give 36.
                SourceBuildDefinition[] allWallMeshes = SourceBuildingAssets.All
                    .Where(definition => editedModels.Contains(definition.Model))
                    .GroupBy(definition => (definition.Model, definition.Mirror))
                    .Select(group => group.First())
                    .ToArray();
                // Counting distinct model names proves that each of the 18 names resolved to at
                // least one definition.
                Require(allWallMeshes.Select(variant => variant.Model).Distinct().Count() == editedModels.Count,
                    "all brick and metal edited wall models have a source actor");
                foreach (SourceBuildDefinition sourceMesh in allWallMeshes)
                {
                    string label = sourceMesh.Model + (sourceMesh.Mirror ? " reflected" : "");
                    // The brick flag selects the expected _BrickMotion value, the leaf normal-map
                    // name and the leaf build phase below.
                    var material = (BuildMaterial)sourceMesh.Material;
                    bool brick = material == BuildMaterial.Brick;
                    // The spec takes the variant's Mask and EditCode so that the lifecycle profile
                    // lookup matches this exact variant.
                    var metalSpec = new PieceSpec(piece.Spec.Cell, PieceKind.Wall, 0,
                        material, sourceMesh.Mask, false) { EditCode = sourceMesh.EditCode };
                    Require(SourceLifecycleProfiles.TryGet(metalSpec, out SourceLifecycleProfile metalProfile),
                        label + " actor profile is available");
                    var metalPiece = piece.Copy();
                    metalPiece.Spec = metalSpec;
                    metalPiece.Health = metalPiece.MaxHealth = metalProfile.MaxHealth;
                    GameObject metal = Instantiate(metalPiece);
                    // The original frame mesh, material and collision mesh are captured before
                    // attaching, so completion can be checked against them.
                    var metalFilter = metal.GetComponent<MeshFilter>();
                    var metalRenderer = metal.GetComponent<MeshRenderer>();
                    var metalCollider = metal.GetComponent<MeshCollider>();
                    Mesh metalFrame = metalFilter.sharedMesh;
                    Material metalBase = metalRenderer.sharedMaterial;
                    Mesh metalCollision = metalCollider.sharedMesh;
                    var metalVisual = AttachFixture(metal, metalPiece.Spec);
                    metalVisual.ConfigureTiming(metalProfile.PlaceDuration,
                        metalProfile.BreakDuration, metalProfile.DestroyDuration);
                    metalVisual.SetFrameSectionCount(metalProfile.FrameSections);
                    var metalDoor = metal.GetComponent<BuildDoor>();
                    var metalLeaf = metalDoor?.LeafCollider as MeshCollider;
                    // A leaf must exist exactly when the model name contains "Door". A leaf
                    // collider that is not a MeshCollider also counts as missing.
                    Require((metalLeaf != null) == sourceMesh.Model.Contains("Door", StringComparison.Ordinal),
                        label + " hinged leaf binding");
                    var metalLeafFilter = metalLeaf?.GetComponent<MeshFilter>();
                    var metalLeafRenderer = metalLeaf?.GetComponent<MeshRenderer>();
                    Mesh metalLeafMesh = metalLeafFilter?.sharedMesh;
                    Material metalLeafMaterial = metalLeafRenderer?.sharedMaterial;
                    Mesh metalLeafCollision = metalLeaf?.sharedMesh;
                    // The hinge is captured before forming to prove that forming never moves the
                    // door.
                    Vector3? metalHinge = metalDoor?.HingeWorldPosition;
                    var metalBlock = new MaterialPropertyBlock();
                    metalVisual.BeginConstruction(metalProfile.BuildTime, 0f, true, false);
                    metalRenderer.GetPropertyBlock(metalBlock);
                    // PBW_B1_WindowC is expected to report 105 sections; every other model must
                    // report its profile's section count.
                    int metalPrimitiveCount = sourceMesh.Model == "PBW_B1_WindowC"
                        ? 105
                        : metalProfile.Sections;
                    // At the start of construction, the phase equals the profile's frame section
                    // count. The construction shader must keep the original _BaseMap texture, and
                    // _BrickMotion is 1 for brick and 0 otherwise.
                    Require(metalVisual.ModelName == sourceMesh.Model &&
                        metalVisual.SectionCount == metalPrimitiveCount &&
                        metalVisual.UsesWallForming &&
                        metalRenderer.sharedMaterial.shader.name == "PeakFortnite/Construction/WoodWall" &&
                        metalRenderer.sharedMaterial.GetTexture("_BaseMap") ==
                            metalBase.GetTexture("_BaseMap") &&
                        metalBlock.GetFloat("_BuildPhase") == metalProfile.FrameSections &&
                        metalBlock.GetFloat("_BrickMotion") == (brick ? 1f : 0f),
                        label + " actor phase and original diffuse");
                    metalVisual.SetConstruction(0.25f);
                    metalRenderer.GetPropertyBlock(metalBlock);
                    // The phase interpolates linearly from FrameSections to Sections. For example,
                    // 4 and 20 at 0.25 give 4 + 0.25 × 16 = 8. The collider keeps its original
                    // mesh throughout.
                    Require(metalBlock.GetFloat("_BuildPhase") ==
                            Mathf.Lerp(metalProfile.FrameSections, metalProfile.Sections, 0.25f) &&
                        metalCollider.enabled && metalCollider.sharedMesh == metalCollision,
                        label + " phase advances with the original hull");
                    if (metalDoor != null)
                    {
                        // The shared property block is refilled from the leaf renderer, so the
                        // phase checked below is the leaf's own value.
                        metalLeafRenderer.GetPropertyBlock(metalBlock);
                        // While forming, the leaf shows a different mesh but keeps its source base
                        // map and a material-specific normal map. Its phase is 6 for brick and 5
                        // otherwise, and its collider and hinge stay unchanged.
                        Require(metalLeafFilter.sharedMesh != metalLeafMesh &&
                            metalLeafRenderer.sharedMaterial.shader.name == "PeakFortnite/Construction/WoodWall" &&
                            metalLeafRenderer.sharedMaterial.GetTexture("_BaseMap") ==
                                metalLeafMaterial.GetTexture("_BaseMap") &&
                            metalLeafRenderer.sharedMaterial.GetTexture("_BumpMap")?.name ==
                                (brick ? "BrickT1_N.png" : "T_Metal_L1_N.png") &&
                            metalBlock.GetFloat("_BuildPhase") ==
                                (brick ? 6 : 5) &&
                            metalLeaf.enabled && metalLeaf.sharedMesh == metalLeafCollision &&
                            metalDoor.HingeWorldPosition == metalHinge,
                            label + " leaf forms on the same clock with the source texture, hinge and collider");
                    }
                    metalVisual.SetConstruction(1f);
                    WallCompletion firstEffect = metalVisual.CompletionEffect;
                    // A second completion call must reuse the first effect rather than emit again;
                    // HalfWall models expect 5 falling sprites and others 10.
                    metalVisual.SetConstruction(1f);
                    Require(!metalVisual.UsesWallForming && !metalVisual.HasConstructionGhost &&
                        metalFilter.sharedMesh == metalFrame &&
                        metalRenderer.sharedMaterial == metalBase &&
                        metalCollider.sharedMesh == metalCollision &&
                        firstEffect != null &&
                        metalVisual.CompletionEffect == firstEffect &&
                        firstEffect.FallSpawnCount ==
                            (sourceMesh.Model.Contains("HalfWall", StringComparison.Ordinal) ? 5 : 10),
                        label + " completion restores visual and collision and emits its far-tier sparkle once");
                    if (metalDoor != null)
                    {
                        Require(metalLeafFilter.sharedMesh == metalLeafMesh &&
                            metalLeafRenderer.sharedMaterial == metalLeafMaterial &&
                            metalLeaf.sharedMesh == metalLeafCollision,
                            label + " restores the static leaf after forming");
                        // Only door variants are destroyed here; non-door roots stay alive until
                        // teardown.
                        metalVisual.BeginDestroy(-1f);
                        Require(!IsNormallyRendered(metalLeafRenderer) &&
                            !metalLeafRenderer.gameObject.activeInHierarchy,
                            label + " retires the leaf with the frame");
                    }
                }
                var doorEvidence = new List<string>();
                foreach (string resource in new[] { "PBW_B1_Door", "PBW_M1_Door" })
                {
                    // Each door resource must load its leaf groups. The text returned by
                    // VerifyReflectedDoorPixels is added to the summary.
                    Require(SourceSectionVisuals.TryRead(resource, out SourceRigidSections doorGroups),
                        resource + " original leaf groups loaded");
                    doorEvidence.Add(resource + " " + LabWallConstructionMask.VerifyReflectedDoorPixels(doorGroups));
                }

                // The return value is computed before the finally block runs its five Require
                // calls, so 5 is added in advance to report the full count.
                return $"PASS edit construction lifecycle: {checks + 5} checks; edit visibility, completion and leaf retirement; " +
                    $"{editedModels.Count} brick/metal edited wall models across {allWallMeshes.Length} variants. " +
                    string.Join(". ", doorEvidence) + ".";
            }
            finally
            {
                // The surface is disposed before teardown asks whether any visibility owners
                // remain. The fixture key is removed whichever root it now points to.
                surface?.Dispose();
                session.Visuals.Remove(970001);
                bool lifetimesReleased = true;
                foreach (GameObject root in roots)
                {
                    if (root == null) continue;
                    // Tracked once more to pick up meshes and ghost materials created after the
                    // last Track call, such as forming or completion geometry.
                    Track(root);
                    // A root still holding edit visibility owners after Dispose fails the lease
                    // check further down.
                    lifetimesReleased &= !EditSourceVisibility.HasOwners(root.transform);
                    foreach (SourceSectionVisuals visuals in
                        root.GetComponentsInChildren<SourceSectionVisuals>(true))
                        visuals.ImmediateDisposalForValidation = true;
                    // Runtime display and collision meshes are moved into the disposal set and the
                    // references cleared, so each mesh is destroyed once, through the set.
                    foreach (PieceMeshLifetime runtimeLifetime in
                        root.GetComponentsInChildren<PieceMeshLifetime>(true))
                    {
                        if (runtimeLifetime.DisplayMesh != null) meshes.Add(runtimeLifetime.DisplayMesh);
                        if (runtimeLifetime.CollisionMesh != null) meshes.Add(runtimeLifetime.CollisionMesh);
                        runtimeLifetime.DisplayMesh = runtimeLifetime.CollisionMesh = null;
                    }
                    foreach (ImportedModelLifetime lifetime in
                        root.GetComponentsInChildren<ImportedModelLifetime>(true))
                    {
                        // Owned resources are split so that meshes and other assets go to their
                        // sets; the list is then cleared.
                        foreach (UnityEngine.Object resource in lifetime.Owned)
                        {
                            if (resource is Mesh mesh) meshes.Add(mesh);
                            else if (resource != null) assets.Add(resource);
                        }
                        lifetime.Owned.Clear();
                    }
                    // DestroyImmediate is synchronous, so the null checks below can see the
                    // destruction in the same call.
                    UnityEngine.Object.DestroyImmediate(root);
                }
                // The sets hold each object once. The null test skips anything already destroyed,
                // for example together with its root.
                foreach (Mesh mesh in meshes)
                    if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                foreach (UnityEngine.Object asset in assets)
                    if (asset != null) UnityEngine.Object.DestroyImmediate(asset);
                Require(lifetimesReleased, "all fixture edit visibility leases are released");
                // Relies on destroyed UnityEngine.Object instances comparing equal to null.
                Require(roots.All(root => root == null) && meshes.All(mesh => mesh == null) &&
                    assets.All(asset => asset == null), "all fixture source resources are disposed");
                // The world must be the same instance, and its serialized snapshot must equal the
                // one taken at entry.
                Require(ReferenceEquals(session.World, world) &&
                    BuildSerializer.Serialize(world.Snapshot()) == before,
                    "live world snapshot is untouched");
                Require(session.Origin == origin && session.Initialized == initialized &&
                    session.Notice == notice, "live session context is untouched");
                // A matching count, together with every original pair being unchanged, means no
                // key was added, lost or remapped.
                Require(session.Visuals.Count == originalVisuals.Length &&
                    originalVisuals.All(MapUnchanged), "presentation map is restored exactly");
            }
        }
    }
}
