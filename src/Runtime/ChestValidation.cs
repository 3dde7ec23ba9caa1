/*
 * Runs in-game regression checks for the chest replacements and throws an
 * InvalidOperationException naming the first expectation that fails. Run clones native luggage
 * prefabs for five kinds and settles each one closed. It then checks collision, targeting and
 * interaction, and drives the gold, rare, Underworld and llama openings and the loot spill paths
 * through the private helpers. RunMaterials needs a real batch-mode renderer and builds its
 * fixtures from scratch to check the Styx material, the gold hinge and the supply crate burst.
 * Each helper receives a check delegate and moves effects forward by setting explicit elapsed
 * times. It compares renderer state, property blocks and pixel counts from ChestValidationCapture
 * against fixed samples, and finally blocks deactivate and destroy the temporary objects even when
 * a check throws.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

/// <summary>
/// Holds no fields. Each fixture lives only for the duration of one call, and a failure is reported
/// only by the exception that the local Check functions throw.
/// </summary>
internal static class ChestValidation
{
    /// <summary>
    /// Clones one native luggage prefab per replacement kind and drives each through its source
    /// presentation: collision, targeting and interaction while closed, then the gold and rare
    /// openings, the synchronized and fresh Underworld openings, the llama's hits and confetti,
    /// and loot spills, replicas and pickup from the opened gold chest. Throws on the first
    /// failure.
    /// </summary>
    internal static string Run()
    {
        // Every object that must be removed afterwards goes into this list. That includes the
        // cliffs, floors and items the spill helpers append, so the finally block clears them even
        // when a check throws partway through.
        var fixtures = new List<GameObject>();
        try
        {
            // Luggage keeps its state in a non-public field, so this code writes it through
            // reflection. StateChanged is then called by hand so the presentation reacts to the
            // value that was just written.
            var stateField = AccessTools.Field(typeof(Luggage), "state");
            // The index of each kind in this array also sets its fixture position along x. Gold
            // stands at 940, Blue at 946, Supply at 952, Llama at 958 and Ancient at 964.
            var kinds = new[] { "Gold", "Blue", "Supply", "Llama", "Ancient" };
            var clones = new Dictionary<string, GameObject>();
            for (var i = 0; i < kinds.Length; i++)
            {
                var kind = kinds[i];
                // Objects whose scene is not valid are loaded prefab assets, not luggage placed in
                // a level. The search takes the first such asset whose replacement kind matches.
                var prefab = Resources.FindObjectsOfTypeAll<Luggage>().FirstOrDefault(luggage =>
                    !luggage.gameObject.scene.IsValid() && ChestReplacement.KindFor(luggage) == kind);
                // A missing prefab for any kind fails here with a named message instead of a later
                // null reference.
                Check(prefab != null, "native prefab available for " + kind);
                // Fixtures stand 6 m apart, far from the playable area, so captures and rays of
                // one never reach another.
                var clone = UnityEngine.Object.Instantiate(prefab.gameObject,
                    new Vector3(940f + 6f * i, 2485f, 940f), Quaternion.identity);
                // The clone goes into the cleanup list before any check on it can throw, so a
                // failure still destroys it.
                fixtures.Add(clone);
                clones.Add(kind, clone);
                var native = clone.GetComponent<Luggage>();
                // The first report is the closed state, sent as not fresh. The check below then
                // requires a presentation of the matching kind that shows its closed model.
                ChestReplacement.StateChanged(native, false);
                var view = clone.GetComponent<ChestPresentation>();
                Check(view != null && view.Kind == kind && view.ClosedActive,
                    kind + " fixture starts closed behind its source presentation");
                // Pushes the clone's new transform into the physics scene. The raycasts in
                // ValidateChestCollision then see its colliders at the fixture position.
                Physics.SyncTransforms();
                // Passes the local Check as the delegate, so a failed expectation inside the
                // helper throws out of Run with the same prefix.
                ValidateChestCollision(native, view, Check);
            }

            var gold = clones["Gold"].GetComponent<Luggage>();
            var goldView = clones["Gold"].GetComponent<ChestPresentation>();
            // Open leaves the gold chest freshly opened. The opening burst must exist afterwards,
            // and ValidateGoldOpening samples its timeline.
            Open(gold);
            Check(goldView.OpeningParticles != null, "fresh gold search starts its opening burst");
            ValidateGoldOpening(goldView.OpeningParticles, Check);

            var blue = clones["Blue"].GetComponent<Luggage>();
            var blueView = clones["Blue"].GetComponent<ChestPresentation>();
            Open(blue);
            // The rare chest's visible mesh is found by the object name built from the
            // definition's model after a fixed prefix. Single throws if zero or several children
            // carry that name.
            var blueModel = "Fortnite source " + ChestReplacement.Definition("Blue").Model;
            var blueChest = clones["Blue"].GetComponentsInChildren<MeshFilter>(true)
                .Single(filter => filter.gameObject.name == blueModel).gameObject;
            Check(blueView.RareRays != null, "fresh rare search starts its opening rays");
            ValidateRareRays(blueChest, blueView.RareRays, Check);

            // A synchronized open comes first; the Styx check then replays a fresh search.
            var ancient = clones["Ancient"].GetComponent<Luggage>();
            // Writing Open and reporting it as not fresh stands in for a state that arrives
            // already open. ValidateStyxOpening expects the terminal pose without hinge or burst
            // at first, and later runs a fresh search on the same chest itself.
            stateField.SetValue(ancient, Luggage.LuggageState.Open);
            ChestReplacement.StateChanged(ancient, false);
            ValidateStyxOpening(clones["Ancient"], ancient,
                clones["Ancient"].GetComponent<ChestPresentation>(), stateField, Check);

            // The llama stays closed at this point; its helper opens it through five pickaxe hits
            // instead of Open.
            ValidateLlama(clones["Llama"], clones["Llama"].GetComponent<ChestPresentation>(), Check);

            // Spills need an open chest with an active presentation.
            ValidateSpill(gold, fixtures, Check);
            // Each spill helper appends the objects it creates to fixtures and deactivates them at
            // its end. The next helper therefore starts without the previous cliff, floor or wall
            // in place.
            ValidateSpillBlockedLanding(gold, fixtures, Check);
            ValidateSpillReplica(gold, fixtures, Check);
            // These items come from network instantiation and the local character's inventory.
            // They are not in fixtures, and the helper's own finally destroys them through
            // PhotonNetwork.
            ValidateNativePickupDrop(gold, Check);
            // This summary is reached only when every check has passed, since any failure throws
            // before it.
            return "PASS original chests: gold, rare, supply, llama and Underworld collision, " +
                "targeting and interaction; gold and rare opening bursts; synchronized and fresh " +
                "Underworld openings; llama hits and confetti; loot spill landing, blocked " +
                "landing, replica and native pickup and drop";
        }
        finally
        {
            // Deactivated first because Destroy is deferred to the end of the frame.
            foreach (var fixture in fixtures)
            {
                // Unity's overloaded equality makes an already destroyed fixture compare equal to
                // null, and such entries are skipped.
                if (fixture == null) continue;
                fixture.SetActive(false);
                UnityEngine.Object.Destroy(fixture);
            }
        }

        // Resets to closed, then opens as a fresh local search, which is the only path that plays
        // the opening effects.
        void Open(Luggage luggage)
        {
            var state = AccessTools.Field(typeof(Luggage), "state");
            // Going through Closed first makes the following Open a real transition even when the
            // chest was already open. The closed report also settles the presentation back on its
            // closed model.
            state.SetValue(luggage, Luggage.LuggageState.Closed);
            ChestReplacement.StateChanged(luggage, false);
            state.SetValue(luggage, Luggage.LuggageState.Open);
            // The true flag marks a fresh local search. The same Open state reported with false
            // settles without effects, which both ValidateStyxOpening and RunMaterials rely on.
            ChestReplacement.StateChanged(luggage, true);
        }

        // Shared failure path. Every expectation in Run and in the helpers it passes this function
        // to ends here, and the message names what was expected to hold.
        void Check(bool pass, string message)
        {
            if (!pass) throw new InvalidOperationException(
                "Chest regression: " + message);
        }
    }

    // Requires the real Unity material path, not headless's no-op render graphics.
    internal static string RunMaterials()
    {
        // The GPU validations and pixel counts below only mean something with real rendering. A
        // non-batch run or a Null graphics device is therefore refused outright.
        if (!Application.isBatchMode ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            throw new InvalidOperationException(
                "Chest material fixture requires the native batch renderer");
        // The text this returns is put in front of this method's PASS summary.
        var materialGpu = ChestSourceMaterials.ValidateInputGpu();
        // Every fixture in this method is parented under this root, so the single Destroy in
        // finally removes all of them together.
        var root = new GameObject("Private original chest material fixture");
        root.transform.position = new(925f, 2485f, 900f);
        try
        {
            var styx = ChestReplacement.Definition("Ancient");
            var ancientModel =
                ChestModelPool.Instantiate(styx.Model, root.transform, styx);
            var ancientRenderer = ancientModel.GetComponent<Renderer>();
            // Single throws unless exactly one of the Underworld model's materials uses the River
            // Styx shader.
            var swatch = ancientRenderer.sharedMaterials.Single(m =>
                m.shader.name == "PeakFortnite/RiverStyxSurfaceURP");
            // The null-conditional reads turn a missing texture into a reported mismatch rather
            // than a NullReferenceException.
            if (swatch.GetTexture("_StyxMask")?.name != "AD_Swatch_White" ||
                swatch.GetTexture("_StyxSrm")?.width != 1024)
                throw new InvalidOperationException(
                    "River Styx source textures are misbound");
            // The metal lookup is cast to Texture2D for the GPU check, and the cast throws if
            // another texture type is bound there.
            ChestSourceMaterials.ValidateStyxGpu(
                (Texture2D)swatch.GetTexture("_StyxMetalLut"));
            // The closed emission arrives as three components and is written with alpha 1 through
            // a property block. This sets it on the renderer without changing the shared material.
            var ancientEmission = styx.ClosedEmissionRgb;
            var ancientEmissionBlock = new MaterialPropertyBlock();
            ancientEmissionBlock.SetColor("_EmissionColor",
                new(ancientEmission[0], ancientEmission[1], ancientEmission[2],
                    1f));
            ancientRenderer.SetPropertyBlock(ancientEmissionBlock);
            // After the Styx capture the model is hidden, so it is not drawn during the gold and
            // crate captures under the same root.
            ChestValidationCapture.Run(ancientModel, "Styx-shader", null, 6f);
            ancientModel.SetActive(false);
            // The gold luggage is built by hand and starts inactive. Awake of the added components
            // then waits until SetActive(true), by which point the PhotonView, Animator, cube
            // collider and display name are all in place.
            var nativeRoot = new GameObject(
                "Private native gold presentation fixture");
            nativeRoot.transform.SetParent(root.transform, false);
            nativeRoot.SetActive(false);
            nativeRoot.AddComponent<Photon.Pun.PhotonView>();
            nativeRoot.AddComponent<Animator>();
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform
                .SetParent(nativeRoot.transform, false);
            var native = nativeRoot.AddComponent<Luggage>();
            // With this display name the fixture is expected to present as the gold chest, with
            // glow, as the check below requires.
            native.displayName = "Luggage";
            nativeRoot.SetActive(true);
            ChestReplacement.StateChanged(native, false);
            var view = nativeRoot.GetComponent<ChestPresentation>();
            Check(view != null && view.ClosedActive && view.GlowActive,
                "gold fixture starts closed");
            var stateField = AccessTools.Field(typeof(Luggage), "state");
            // An Open reported as not fresh must jump straight to the opened model. It must show
            // no hinge, no glow and no playing loop, and it must not count an opening start.
            stateField.SetValue(native, Luggage.LuggageState.Open);
            ChestReplacement.StateChanged(native, false);
            Check(!view.HingeOpeningActive && view.OpenedActive &&
                  !view.GlowActive && !view.Loop.isPlaying &&
                  view.OpeningStarts == 0,
                "an already-open state settles silently without replaying the hinge");
            // Returning to Closed and then reporting a fresh Open starts the hinge animation that
            // the following checks sample.
            stateField.SetValue(native, Luggage.LuggageState.Closed);
            ChestReplacement.StateChanged(native, false);
            stateField.SetValue(native, Luggage.LuggageState.Open);
            ChestReplacement.StateChanged(native, true);
            // The animated mesh is found by name. Single throws if the hinge produced zero or
            // several meshes with that name.
            var movingMesh = nativeRoot.GetComponentsInChildren<MeshFilter>()
                .Single(filter => filter.sharedMesh?.name ==
                    "Chest_Mark_III opening mesh").sharedMesh;
            // A second fresh report while the hinge is running must not add another animated mesh,
            // and OpeningStarts must stay at 1.
            ChestReplacement.StateChanged(native, true);
            Check(nativeRoot.GetComponentsInChildren<MeshFilter>().Count(
                    filter => filter.sharedMesh == movingMesh) == 1 &&
                  view.OpeningStarts == 1,
                "duplicate open retains the same motion and opening audio");
            // ValidateHingeMotion expects the hinge still in motion, so nothing advances it
            // between the duplicate check and this call.
            ValidateHingeMotion(nativeRoot, view, Check);

            // The supply crate is built in the same inactive-first way. Its display name is
            // expected to select the supply kind, as the check below requires.
            var crateRoot =
                new GameObject("Private native supply crate fixture");
            crateRoot.transform.SetParent(root.transform, false);
            crateRoot.SetActive(false);
            crateRoot.AddComponent<Photon.Pun.PhotonView>();
            crateRoot.AddComponent<Animator>();
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform
                .SetParent(crateRoot.transform, false);
            var crate = crateRoot.AddComponent<Luggage>();
            crate.displayName = "Explorer's Luggage";
            crateRoot.SetActive(true);
            ChestReplacement.StateChanged(crate, false);
            var crateView = crateRoot.GetComponent<ChestPresentation>();
            Check(crateView != null && crateView.ClosedActive,
                "supply fixture starts closed");
            // An open reported as not fresh must leave OpeningBurst null.
            stateField.SetValue(crate, Luggage.LuggageState.Open);
            ChestReplacement.StateChanged(crate, false);
            Check(crateView.OpeningBurst == null,
                "synced supply crate opening does not spawn effects");
            // Closed followed by a fresh open is the path that must create the crate burst.
            stateField.SetValue(crate, Luggage.LuggageState.Closed);
            ChestReplacement.StateChanged(crate, false);
            stateField.SetValue(crate, Luggage.LuggageState.Open);
            ChestReplacement.StateChanged(crate, true);
            ValidateSupplyBurst(crate, crateView, Check);
            return materialGpu + "\nPASS original chest shader and motion: " +
                "Styx four GPU curve cases and rendered surface; gold hinge " +
                "routing, geometry and cleanup; supply crate panels, chips, " +
                "mesh and sprite flashes, sprite and mesh smoke, GPU erosion " +
                "and distance cutoffs, duplicate suppression and cleanup";
        }
        finally
        {
            // Deactivating first stops everything under the root from rendering or colliding for
            // the rest of the frame, before the deferred Destroy runs.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }

        void Check(bool pass, string message)
        {
            if (!pass) throw new InvalidOperationException(
                "Chest regression: " + message);
        }
    }

    /// <summary>
    /// Checks one kind's physical shape with its presentation off and then on. The native luggage
    /// shape must cover empty space beside the replacement, the source colliders must take its
    /// place exactly, and pickaxe targeting and PEAK's interaction ray must find the visible model
    /// but not through a wall. The main camera is moved for the interaction test and put back in
    /// finally.
    /// </summary>
    private static void ValidateChestCollision(Luggage luggage,
        ChestPresentation view, Action<bool, string> check)
    {
        var probe = luggage.transform;
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical);
        // In the chest's local space this ray starts 0.8 m right, 0.22 m up and 2 m behind, and
        // runs 4 m along forward. It therefore passes beside the visible model.
        var beside = new Ray(probe.TransformPoint(new(0.8f, 0.22f, -2f)),
            probe.forward);
        // With the presentation disabled the native collider is expected back. The first check
        // proves the side ray is a working probe by requiring it to hit that native surface.
        view.enabled = false; Physics.SyncTransforms();
        check(Physics.RaycastAll(beside, 4f, mask,
            QueryTriggerInteraction.Ignore).Any(h =>
                ChestCollisionLease.IsNativeSurface(h.collider, luggage)),
            "native luggage previously blocked empty space beside " + view.Kind);
        // Re-enabling the presentation and syncing transforms restores the replacement collision
        // for the remaining checks.
        view.enabled = true; Physics.SyncTransforms();
        // Only enabled colliders that the presentation reports as source collision are counted.
        var colliders = luggage.GetComponentsInChildren<Collider>()
            .Where(c => c.enabled && view.UsesSourceCollider(c)).ToArray();
        // The llama is the one kind expected to have two shapes; every other kind has one. The
        // test (1 << layer) & mask requires each collider's layer to be inside the AllPhysical
        // mask, and none of them may be a trigger.
        check(colliders.Length == (view.Kind == "Llama" ? 2 : 1) &&
              colliders.All(c => !c.isTrigger &&
                  (1 << c.gameObject.layer & mask) != 0),
            "source collision has the authored shape count and remains in PEAK's physical interaction mask: " +
            view.Kind);
        // This second side ray also collides with triggers. No collider of this luggage, trigger
        // or solid, may remain in the space the native shape used to fill.
        check(!Physics.RaycastAll(beside, 4f, mask,
                  QueryTriggerInteraction.Collide).Any(h =>
                  h.collider.GetComponentInParent<Luggage>() == luggage),
            "space beside the visible replacement is clear: " + view.Kind);
        // Aims at the centre of the lowest source collider from 1.5 m behind it along forward,
        // with a 3 m reach, so the ray must cross the visible model.
        var lower = colliders.OrderBy(c => c.bounds.center.y).First();
        var aim = new Ray(lower.bounds.center - probe.forward * 1.5f, probe.forward);
        check(Physics.Raycast(aim, out var directHit, 3f, mask,
                  QueryTriggerInteraction.Ignore) &&
              view.UsesSourceCollider(directHit.collider),
            "direct physical ray contacts the visible model: " + view.Kind);
        // The supply crate must stop the ray without giving the pickaxe a target, and the building
        // checks replace the harvest checks for it. Every other kind must resolve to its own
        // presentation and hit material, and must pass the authority point validation from the
        // same origin.
        if (view.Kind == "Supply")
        {
            check(!HarvestTargets.TryAim(aim, 3f, out _),
                "the landed crate blocks the ray without accepting pickaxe damage");
            ValidateCrateBuildingSupport(lower, check);
        }
        else
        {
            check(HarvestTargets.TryAim(aim, 3f, out var targetHit) &&
                  targetHit.Container == view &&
                  targetHit.material == view.HitMaterial &&
                  HarvestTargets.ValidatePoint(aim.origin, targetHit, 3f, out _),
                "pickaxe targeting and authority validation use the visible container: " +
                view.Kind);
        }

        // The interaction raycast starts from the main camera. The camera is placed on the aim ray
        // for it, and its previous pose is put back in the outer finally.
        var cam = MainCamera.instance.transform;
        var oldPosition = cam.position;
        var oldRotation = cam.rotation;
        try
        {
            cam.SetPositionAndRotation(aim.origin,
                Quaternion.LookRotation(probe.forward, probe.up));
            // Within 3 m, the interactible found along the camera view must be this native Luggage
            // itself.
            Interaction.instance.DoInteractableRaycasts(out var interactible,
                3f, false);
            check(interactible == (IInteractible)luggage,
                "native interact ray selects the visible replacement: " + view.Kind);
            // A 2 × 2 × 0.1 m Map-layer wall is placed 0.45 m ahead of the camera, between it and
            // the collider 1.5 m away. Both interaction and pickaxe targeting must then fail to
            // reach this chest.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            try
            {
                wall.layer = LayerMask.NameToLayer("Map");
                wall.transform.SetPositionAndRotation(aim.origin +
                        probe.forward * 0.45f, probe.rotation);
                wall.transform.localScale = new(2f, 2f, 0.1f);
                // The wall was created in this frame, so transforms are synced before any ray is
                // cast.
                Physics.SyncTransforms();
                Interaction.instance.DoInteractableRaycasts(out interactible,
                    3f, false);
                check(interactible != (IInteractible)luggage,
                    "native interaction cannot search the replacement through a wall: " +
                    view.Kind);
                // Either no target at all, or a target that belongs to another container, counts
                // as blocked.
                check(!HarvestTargets.TryAim(new(aim.origin, probe.forward),
                          3f, out var wallHit) || wallHit.Container != view,
                    "pickaxe cannot damage the container through a wall: " +
                    view.Kind);
            }
            finally
            {
                // The wall is deactivated at once so it cannot affect the next kind's checks
                // before its deferred Destroy.
                wall.SetActive(false);
                UnityEngine.Object.Destroy(wall);
            }
        }
        finally
        {
            cam.SetPositionAndRotation(oldPosition, oldRotation);
        }
    }

    /// <summary>
    /// Checks that the supply crate is solid under a floor piece yet cannot ground it, and that a
    /// Map-layer block at the same spot can.
    /// </summary>
    private static void ValidateCrateBuildingSupport(Collider crate,
        Action<bool, string> check)
    {
        // A wood floor at cell (0,0,0) is the probe piece. Its mesh is built only to read one
        // bottom vertex and is destroyed right after.
        var floorSpec = new PieceSpec(new(0, 0, 0), PieceKind.Floor, 0,
            BuildMaterial.Wood, -1, false);
        var probeMesh = PieceVisuals.BuildMesh(floorSpec);
        // The first vertex within 0.1 m of the base is taken as the footprint corner. First throws
        // if the mesh has no such vertex.
        var footprint = probeMesh.vertices.First(v => v.y <= 0.1f);
        UnityEngine.Object.Destroy(probeMesh);
        // The aim point is the centre of the top face of the crate's collider bounds.
        var aim = new Vector3(crate.bounds.center.x, crate.bounds.max.y,
            crate.bounds.center.z);
        // Offsets the floor so its footprint corner lands 0.02 m above the aim point: placement
        // plus cell position plus footprint equals aim plus 0.02 m up.
        var placement = aim - PieceVisuals.CellPosition(floorSpec.Cell) -
            footprint + Vector3.up * 0.02f;
        // A downward ray of 0.6 m, starting 0.3 m above the top and using the build terrain mask,
        // must strike the crate itself. This shows the crate still blocks that mask.
        check(Physics.Raycast(aim + Vector3.up * 0.3f, Vector3.down,
                  out var crateHit, 0.6f,
                  BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) &&
              crateHit.collider == crate,
            "a crate remains a real physical obstacle underneath the floor sample");
        // Even though the crate blocks, grounding the floor there must fail.
        check(!BuildGrounding.Grounded(floorSpec, placement),
            "a crate that disappears on opening cannot anchor a build to terrain");

        // A 0.4 × 0.1 × 0.4 m Map cube centred 0.11 m above the crate top spans 0.06 to 0.16 m
        // above it. With it present, the same placement must ground.
        var terrain = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            terrain.layer = LayerMask.NameToLayer("Map");
            terrain.transform.position = aim + Vector3.up * 0.11f;
            terrain.transform.localScale = new(0.4f, 0.1f, 0.4f);
            Physics.SyncTransforms();
            check(BuildGrounding.Grounded(floorSpec, placement),
                "solid map terrain still anchors the same floor sample");
        }
        finally
        {
            terrain.SetActive(false);
            UnityEngine.Object.Destroy(terrain);
        }
    }

    /// <summary>
    /// Checks the live crate burst created by the fresh open, including that a repeat open leaves
    /// it in place. It then walks a separate burst, played 25 m above the crate, through its full
    /// timeline, and finally checks the distance variants.
    /// </summary>
    private static void ValidateSupplyBurst(Luggage luggage,
        ChestPresentation view, Action<bool, string> check)
    {
        var burst = view.OpeningBurst;
        check(burst != null && burst.transform.Find("Impact flash") != null,
            "native crate opening starts the source effect");
        // A later opening state must not replay the one-shot crate burst.
        ChestReplacement.StateChanged(luggage, true);
        check(view.OpeningBurst == burst,
            "duplicate opening does not replay the crate burst");
        var definition = ChestReplacement.Definition("Supply");

        // The staged burst gets its own parent 25 m above the crate, apart from the live burst
        // under the presentation.
        var stage = new GameObject("Private supply crate effect stage");
        stage.transform.position = luggage.transform.position + Vector3.up * 25f;
        SupplyChestBurst stagedBurst = null;
        try
        {
            // The last argument is the distance that ValidateSupplyLods varies; 0 gives the
            // closest variant, which holds every layer the track checks read.
            stagedBurst = SupplyChestBurst.Play(stage.transform, null,
                definition, 0f);
            ValidateSupplyTracks(stagedBurst, check);
        }
        finally
        {
            // The staged burst is stopped before its stage is destroyed, also when a track check
            // threw halfway through.
            if (stagedBurst != null) stagedBurst.Stop();
            UnityEngine.Object.Destroy(stage);
        }
        ValidateSupplyLods(luggage.transform.position, check);
    }

    /// <summary>
    /// Walks one staged crate burst through time by setting elapsed seconds directly, and checks
    /// panels, chips, flash, spikes and sprite smoke at fixed moments. The times are set out of
    /// order: spikes run to 0.15 s, the burst is set back to 0, smoke runs to 0.71 s, and the flash
    /// and panels then restart from 0.03 s.
    /// </summary>
    private static void ValidateSupplyTracks(SupplyChestBurst burst,
        Action<bool, string> check)
    {
        // Five panels in all: the bottom and four sides.
        string[] panelNames = ["Bottom", "Side1", "Side2", "Side3", "Side4"];
        check(burst != null && panelNames.All(name =>
                burst.transform.Find(name) != null),
            "crate opening spawns five original mesh panels");
        var panel = burst.transform.Find("Side1");
        // Side1's material stands for every panel. The same check requires all five panels to
        // share it.
        var panelMaterial = panel.GetComponentInChildren<MeshRenderer>()
            .sharedMaterial;
        // In URP materials a _Surface value of 0 is the opaque surface type.
        check(ChestSourceMaterials.IsSourceSurface(panelMaterial) &&
              panelMaterial.GetFloat("_Surface") == 0f &&
              panelMaterial.GetTexture("_BumpMap")?.name ==
                  "T_Supply_Drop_2_Crate_N" &&
              panelMaterial.GetTexture("_SpecGlossMap")?.name.StartsWith(
                  "T_Supply_Drop_2_Crate_S") == true &&
              panelNames.All(name => burst.transform.Find(name)
                  .GetComponentInChildren<MeshRenderer>().sharedMaterial ==
                  panelMaterial),
            "panels use the opaque source diffuse, normal and packed surface map in the Unity BRDF");
        // The panel's rotation at time zero is the baseline for the 32.4-degree turn checked at
        // 0.15 s.
        var startRotation = panel.localRotation;
        var chipRoot = burst.transform.Find("Wood chips");
        // ChipsLight emitters are the immediate light chips. WoodChipsMesh emitters start with
        // eight active and five inactive until the delayed cue.
        var immediateChipEmitters = chipRoot.Cast<Transform>().Where(
            t => t.name == "ChipsLight").ToArray();
        var delayedChipEmitters = chipRoot.Cast<Transform>().Where(
            t => t.name == "WoodChipsMesh").ToArray();
        check(immediateChipEmitters.Length >= 3 &&
              immediateChipEmitters.Length <= 5 &&
              delayedChipEmitters.Length == 13 &&
              delayedChipEmitters.Count(t => t.gameObject.activeSelf) == 8,
            "source chip emitters stage 3–5 light chips and eight immediate " +
                "plus five delayed chips");
        // The first light-chip emitter supplies the chip renderer, mesh and material. Its height
        // is also the baseline for the rise check.
        var chipRenderer = immediateChipEmitters[0].GetComponentInChildren<MeshRenderer>();
        var chipMesh = chipRenderer.GetComponent<MeshFilter>().sharedMesh;
        // A triangle list of 18 indices is six triangles over the 16 vertices.
        check(chipMesh.vertexCount == 16 && chipMesh.triangles.Length == 18 &&
              chipRenderer.sharedMaterial.GetTexture("_BaseMap")?.name ==
              "T_Wood_Chips.png",
            "wood chip particles use the original six-triangle mesh and diffuse texture");
        check(chipRoot.GetComponentsInChildren<MeshRenderer>(true).All(
                r => r.sharedMaterial == chipRenderer.sharedMaterial),
            "both chip emitters reuse one material");
        // This height is recorded before any SetElapsed, so it is the spawn height.
        var impactY = immediateChipEmitters[0].position.y;
        var flash = burst.transform.Find("Impact flash");
        var flashMesh = flash?.GetComponentInChildren<MeshFilter>();
        check(flashMesh != null && flashMesh.sharedMesh.name == "SM_ImpactMesh" &&
              flashMesh.sharedMesh.vertexCount == 898,
            "crate flash starts immediately with the original impact mesh");
        var flashRenderer = flashMesh.GetComponent<MeshRenderer>();
        var flashMaterial = flashRenderer.sharedMaterial;
        var flashTexture = flashMaterial.GetTexture("_MainTex");
        // Beyond the names, the flash texture must be 128 wide, repeat along U and clamp along V.
        // Its radius and prescale floats must also match.
        check(flashMaterial.shader.name == "PeakFortnite/SupplyImpactFlash" &&
              flashTexture?.name == "T_HitImpact.png" &&
              flashTexture.width == 128 &&
              flashTexture.wrapModeU == TextureWrapMode.Repeat &&
              flashTexture.wrapModeV == TextureWrapMode.Clamp &&
              Mathf.Approximately(flashMaterial.GetFloat("_FlashRadius"), 2.5f) &&
              Mathf.Approximately(flashMaterial.GetFloat("_FlashPrescale"), 1.68f),
            "crate flash binds the source impact texture, axis addressing, radius and prescale");
        // The starting scale is the baseline for the 1.5× growth checked at 0.075 s.
        var initialFlashScale = flash.localScale;
        var flashBlock = new MaterialPropertyBlock();
        // ValidateSupplySpikes moves this burst to 0.15 s, and SetElapsed(0f) below sets it back
        // to zero for the smoke checks.
        ValidateSupplySpikes(burst, check);

        burst.SetElapsed(0f);
        // The smoke checks leave the burst at 0.71 s, so the flash timeline is sampled again from
        // 0.03 s.
        ValidateSupplySmoke(burst, check);
        burst.SetElapsed(0.03f);
        // The capture's returned lit-pixel count must reach at least 1500.
        check(ChestValidationCapture.Run(burst.gameObject, "classic-supply-opening-flash",
              new Vector3(0.4f, 0.22f, -1f), 3f, 960, 1500) >= 1500,
            "classic crate opening renders the combined flash, panels and smoke");
        // At 0.075 s the flash must be 1.5 times its starting scale, and its fade value must still
        // be 0.
        burst.SetElapsed(0.075f);
        flashRenderer.GetPropertyBlock(flashBlock);
        check(Vector3.Distance(flash.localScale, initialFlashScale * 1.5f) < 0.001f &&
              Mathf.Approximately(flashBlock.GetFloat("_FlashFade"), 0f),
            "crate flash grows along the source size track before the fade begins");
        // The erosion check renders a copy using the block read at 0.075 s, and it writes fade 1
        // into that same block.
        ValidateImpactErosion(flash, flashBlock, check);
        // At 0.099 s, just before the 0.1 s cue, the eight initial delayed chips are still the
        // only active ones. The light chip must already be more than 0.1 m above its spawn height.
        burst.SetElapsed(0.099f);
        check(delayedChipEmitters.Count(t => t.gameObject.activeSelf) == 8 &&
              immediateChipEmitters[0].position.y > impactY + 0.1f,
            "light chips rise and the second wood burst waits for the source cue");
        burst.SetElapsed(0.101f);
        check(delayedChipEmitters.All(t => t.gameObject.activeSelf),
            "five delayed wood chips spawn at 0.1 seconds");
        // The expected fade fits a linear ramp over the last 44% of 150 ms. The ramp starts at
        // 0.084 s and lasts 0.066 s, so at 0.14 s it reads (0.14 − 0.084) / 0.066 ≈ 0.8485, within
        // the 0.002 allowed.
        burst.SetElapsed(0.14f);
        flashRenderer.GetPropertyBlock(flashBlock);
        check(flash.gameObject.activeSelf &&
              Mathf.Abs(flashBlock.GetFloat("_FlashFade") - 0.848485f) < 0.002f,
            "crate flash fades on the source curve during the final 44% of its lifetime");
        // At exactly 0.15 s the flash object must be inactive.
        burst.SetElapsed(0.15f);
        check(!flash.gameObject.activeSelf,
            "crate flash stops at the source 150 ms lifetime");
        check(panel.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetFloat("_Surface") == 0f,
            "panel stays opaque mid-flight like the source debris shader");
        // At 0.15 s the sample panel must be 0.15 m up in local space and turned 32.4 degrees from
        // its starting rotation.
        check(Mathf.Abs(panel.localPosition.y - 0.15f) < 0.001f &&
              Mathf.Abs(Quaternion.Angle(startRotation, panel.localRotation) - 32.4f) < 0.02f,
            "crate panel still follows the recovered location and rotation-rate tracks");

        ChestValidationCapture.Run(burst.gameObject,
            "native-Supply-opening", null, 6f);
        // By 0.51 s, Bottom must be the only one of the five panels still active.
        burst.SetElapsed(0.51f);
        check(panelNames.Count(name =>
                  burst.transform.Find(name).gameObject.activeSelf) == 1 &&
              burst.transform.Find("Bottom").gameObject.activeSelf,
            "crate bottom outlives the four sides");
        // At 0.61 s every panel is gone, while the chip colour's alpha must be above 0 and below
        // 0.6.
        burst.SetElapsed(0.61f);
        var chipBlock = new MaterialPropertyBlock();
        chipRenderer.GetPropertyBlock(chipBlock);
        check(panelNames.All(name =>
                  !burst.transform.Find(name).gameObject.activeSelf) &&
              chipBlock.GetColor("_BaseColor").a is > 0f and < 0.6f,
            "chips fade while remaining alive after the panels finish");
        // By 1.31 s the whole burst object must be inactive.
        burst.SetElapsed(1.31f);
        check(!burst.gameObject.activeSelf,
            "finished crate burst releases all opening particles");
    }

    /// <summary>
    /// Plays crate bursts 80 m above the chest at distances 0, 25, 40, 70 and 120, and checks which
    /// layers each variant keeps. At distance 0 it also checks the rising mesh smoke's motion and
    /// its rendered clip.
    /// </summary>
    private static void ValidateSupplyLods(Vector3 position,
        Action<bool, string> check)
    {
        var stage = new GameObject("Private supply mesh smoke stage");
        stage.transform.position = position + Vector3.up * 80f;
        var definition = ChestReplacement.Definition("Supply");
        SupplyChestBurst burst = null;
        try
        {
            burst = SupplyChestBurst.Play(stage.transform, null, definition, 0f);
            var meshSmoke = burst?.transform.Find("Supply mesh smoke");
            // The near variant must hold 20 outward SmokeOut puffs and 5 rising SmokeUP puffs
            // under the mesh smoke parent.
            check(meshSmoke != null && meshSmoke.Cast<Transform>().Count(
                      t => t.name == "SmokeOut") == 20 &&
                  meshSmoke.Cast<Transform>().Count(
                      t => t.name == "SmokeUP") == 5,
                "near crate emits twenty outward and five rising source meshes");
            var rising = meshSmoke.Cast<Transform>().First(t => t.name == "SmokeUP");
            var risingFilter = rising.GetComponentInChildren<MeshFilter>();
            var risingRenderer = risingFilter.GetComponent<Renderer>();
            var risingMaterial = risingRenderer.sharedMaterial;
            var clouds = risingMaterial.GetTexture("_CloudNormals");
            // Besides mesh and texture identity, the material must have a DepthOnly pass and a
            // clip value of 0.9. All 25 mesh smoke renderers must share this one material.
            check(risingFilter.sharedMesh.name == "S_Smoke_Sphere" &&
                  risingFilter.sharedMesh.vertexCount == 629 &&
                  clouds?.name == "Cloud_normals" && clouds.width == 512 &&
                  risingMaterial.FindPass("DepthOnly") >= 0 &&
                  Mathf.Approximately(
                      risingMaterial.GetFloat("_MeshSmokeClip"), 0.9f) &&
                  meshSmoke.GetComponentsInChildren<MeshRenderer>().All(
                      r => r.sharedMaterial == risingMaterial),
                "mesh smoke shares its original geometry and cloud normals with the source depth cutoff");
            var startPosition = rising.localPosition;
            var startScale = rising.localScale.x;
            var startRotation = rising.localRotation;
            // After 0.12 s the first rising puff must be more than 0.05 m higher, larger than at
            // start, and rotated by over 0.01 degree.
            burst.SetElapsed(0.12f);
            check(rising.localPosition.y > startPosition.y + 0.05f &&
                  rising.localScale.x > startScale &&
                  Quaternion.Angle(startRotation, rising.localRotation) > 0.01f,
                "rising mesh follows the original upward velocity, growth and spin");
            // The clip check renders, so it runs only with a graphics device. The motion and layer
            // checks around it run either way.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                var capture = UnityEngine.Object.Instantiate(rising.gameObject,
                    rising.position + Vector3.up * 40f, Quaternion.identity);
                // The copy sits 40 m above the puff at a uniform scale of 0.13.
                capture.transform.localScale = Vector3.one * 0.13f;
                try
                {
                    var liftedBlock = new MaterialPropertyBlock();
                    // The puff's per-renderer values at 0.12 s are copied onto the copy so it
                    // renders at that moment.
                    risingRenderer.GetPropertyBlock(liftedBlock);
                    var captureRenderer = capture.GetComponentInChildren<Renderer>();
                    captureRenderer.SetPropertyBlock(liftedBlock);
                    var visible = ChestValidationCapture.Run(capture, "native-Supply-mesh-smoke",
                        null, 6f, 640, 100);
                    var clippedColor = liftedBlock.GetVector("_MeshSmokeColor");
                    // With the smoke colour's w set to 0, the clip must remove every pixel, so the
                    // second capture must count 0 lit pixels.
                    clippedColor.w = 0f;
                    liftedBlock.SetVector("_MeshSmokeColor", clippedColor);
                    captureRenderer.SetPropertyBlock(liftedBlock);
                    var hidden = ChestValidationCapture.Run(capture,
                        "native-Supply-mesh-smoke-clipped", null, 6f, 640, 0);
                    check(hidden == 0,
                        $"original clip equation removes the rendered puff ({visible} lit pixels to {hidden})");
                }
                finally
                {
                    capture.SetActive(false);
                    UnityEngine.Object.Destroy(capture);
                }
            }
            // At 1.01 s none of the 25 puffs may still be active.
            burst.SetElapsed(1.01f);
            check(meshSmoke.Cast<Transform>().All(p => !p.gameObject.activeSelf),
                "all mesh smoke ends by the original one-second limit");
            // Each variant is stopped before the next Play reuses the same stage.
            burst.Stop();

            // At 25 m the chips are gone, Bottom uses unit scale, and both mesh smoke layers keep
            // all 25 puffs.
            burst = SupplyChestBurst.Play(stage.transform, null, definition, 25f);
            check(burst != null && burst.transform.Find("Wood chips") == null &&
                  burst.transform.Find("Bottom").localScale == Vector3.one &&
                  burst.transform.Find("Supply mesh smoke").childCount == 25,
                "25 m omits the wood chips and uses the full-size bottom while keeping both mesh smoke layers");
            burst.Stop();

            // At 40 m only the 20 outward puffs remain, Bottom is gone, and the side panels stay.
            burst = SupplyChestBurst.Play(stage.transform, null, definition, 40f);
            meshSmoke = burst?.transform.Find("Supply mesh smoke");
            check(meshSmoke != null && meshSmoke.childCount == 20 &&
                  meshSmoke.Cast<Transform>().All(t => t.name == "SmokeOut") &&
                  burst.transform.Find("Bottom") == null &&
                  burst.transform.Find("Side1") != null,
                "40 m omits the bottom and rising mesh layer");
            burst.Stop();

            // At 70 m both mesh smoke layers are gone, while the sprite smoke stays.
            burst = SupplyChestBurst.Play(stage.transform, null, definition, 70f);
            check(burst != null && burst.transform.Find("Supply mesh smoke") == null &&
                  burst.transform.Find("Supply smoke sprites") != null,
                "70 m omits both mesh layers and keeps the smoke sprites");
            burst.Stop();

            // At 120 m all four sides are gone, while the impact flash, the spikes and the sprite
            // smoke remain.
            burst = SupplyChestBurst.Play(stage.transform, null, definition, 120f);
            check(burst != null && burst.transform.Find("Side1") == null &&
                  burst.transform.Find("Side2") == null &&
                  burst.transform.Find("Side3") == null &&
                  burst.transform.Find("Side4") == null &&
                  burst.transform.Find("Impact flash") != null &&
                  burst.transform.Find("Supply flash spikes") != null &&
                  burst.transform.Find("Supply smoke sprites") != null,
                "120 m omits the last panels and retains both flashes and sprite smoke");
        }
        finally
        {
            // burst holds the last variant played, or the one a failing check interrupted, so it
            // is stopped here as well.
            if (burst != null) burst.Stop();
            stage.SetActive(false);
            UnityEngine.Object.Destroy(stage);
        }
    }

    /// <summary>
    /// Renders an isolated copy of the crate flash with the given block, then again with fade 1,
    /// and requires the second render to light no pixels. It returns without any check when no
    /// graphics device exists.
    /// </summary>
    private static void ValidateImpactErosion(Transform flash,
        MaterialPropertyBlock block, Action<bool, string> check)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        var capture = UnityEngine.Object.Instantiate(flash.gameObject,
            flash.position + Vector3.up * 40f, Quaternion.identity);
        // The copy is 40 m above the flash and uses a fixed non-uniform scale for the capture.
        capture.transform.localScale = new(5.25f, 6.75f, 6.75f);
        try
        {
            var renderer = capture.GetComponentInChildren<MeshRenderer>();
            renderer.SetPropertyBlock(block);
            var visible = ChestValidationCapture.Run(capture, "native-Supply-flash",
                null, 6f, 640, 1500);
            // This also changes the caller's block. ValidateSupplyTracks reads the renderer's
            // block into it again before using it next.
            block.SetFloat("_FlashFade", 1f);
            renderer.SetPropertyBlock(block);
            var eroded = ChestValidationCapture.Run(capture, "native-Supply-flash-eroded",
                null, 6f, 640, 0);
            check(eroded == 0, $"texture erosion fully extinguishes the isolated flash on the GPU ({visible} lit pixels to {eroded})");
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
    }

    /// <summary>
    /// Checks the sprite smoke: its count, the flipbook material shared by all sprites, its motion
    /// over 0.16 s, GPU erosion, and that it has ended by 0.71 s.
    /// </summary>
    private static void ValidateSupplySmoke(SupplyChestBurst burst,
        Action<bool, string> check)
    {
        var smoke = burst.transform.Find("Supply smoke sprites");
        check(smoke != null && smoke.childCount is >= 4 and <= 5,
            "one original burst emits four to five smoke sprites");
        var child = smoke.GetChild(0);
        var renderer = child.GetComponent<MeshRenderer>();
        var material = renderer.sharedMaterial;
        check(material.shader.name == "PeakFortnite/SupplySmoke" &&
              material.GetTexture("_SmokeAtlas")?.name == "T_SmokePoof_8x8_01" &&
              material.GetTexture("_SmokeAtlas").width == 1024 &&
              material.GetTexture("_NormalAtlas")?.name == "T_SmokePoof_8x8_Normal_01" &&
              material.GetTexture("_NormalAtlas").width == 512 &&
              smoke.GetComponentsInChildren<MeshRenderer>().All(
                  r => r.sharedMaterial == material),
            "smoke billboards share the original flipbook and normal atlas bindings");
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        // The x component is treated as the flipbook frame over a 64-frame cycle. The starting
        // vector, position and scale of the first sprite are the baselines for the 0.16 s sample.
        var startParams = block.GetVector("_SmokeParams");
        var startPosition = child.localPosition;
        var startScale = child.localScale.x;
        burst.SetElapsed(0.16f);
        renderer.GetPropertyBlock(block);
        var endParams = block.GetVector("_SmokeParams");
        // x must start on a whole frame and advance 2.72 frames in 0.16 s, which is 17 frames per
        // second, wrapped at 64; a start of 62 ends at 64.72, wrapped to 0.72. y goes from 0 to
        // above 0.4 and w ends between 0.399 and 0.501. The sprite must also grow and move more
        // than 0.12 m.
        check(startParams.y == 0f && startParams.x == Mathf.Floor(startParams.x) &&
              endParams.y > 0.4f && endParams.w is >= 0.399f and <= 0.501f &&
              Mathf.Abs(endParams.x - Mathf.Repeat(startParams.x + 2.72f, 64f)) < 0.001f &&
              child.localScale.x > startScale &&
              Vector3.Distance(child.localPosition, startPosition) > 0.12f,
            "smoke grows, drifts and blends adjacent source frames at 17 FPS with source alpha and camera offset");
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            var capture = UnityEngine.Object.Instantiate(child.gameObject,
                child.position + Vector3.up * 40f, Quaternion.identity);
            capture.transform.localScale = Vector3.one * 1.4f;
            try
            {
                var captureRenderer = capture.GetComponent<MeshRenderer>();
                // The copy is held on frame 22.5 for the lit capture. Its z component is then set
                // to −1, and the same render must show no lit pixels.
                endParams.x = 22.5f;
                block.SetVector("_SmokeParams", endParams);
                captureRenderer.SetPropertyBlock(block);
                var visible = ChestValidationCapture.Run(capture, "native-Supply-smoke",
                    null, 6f, 640, 1500);
                endParams.z = -1f;
                block.SetVector("_SmokeParams", endParams);
                captureRenderer.SetPropertyBlock(block);
                var eroded = ChestValidationCapture.Run(capture, "native-Supply-smoke-eroded",
                    null, 6f, 640, 0);
                check(eroded == 0, $"source erosion clears the rendered smoke ({visible} lit pixels to {eroded})");
            }
            finally
            {
                capture.SetActive(false);
                UnityEngine.Object.Destroy(capture);
            }
        }
        // At 0.71 s, just past the 0.7 s ceiling, every smoke sprite must be inactive.
        burst.SetElapsed(0.71f);
        check(smoke.Cast<Transform>().All(child => !child.gameObject.activeSelf),
            "smoke sprites are gone after the original 0.7 second lifetime ceiling");
    }

    /// <summary>
    /// Checks the flash spikes: their count, shared material, travel and growth, the alpha falloff
    /// late in their life, a rendered copy, and that all have ended by 0.15 s.
    /// </summary>
    private static void ValidateSupplySpikes(SupplyChestBurst burst,
        Action<bool, string> check)
    {
        var spikes = burst.transform.Find("Supply flash spikes");
        check(spikes != null && spikes.childCount is >= 8 and <= 10,
            "one original burst emits eight to ten flash spikes");
        var child = spikes.GetChild(0);
        var renderer = child.GetComponent<MeshRenderer>();
        var material = renderer.sharedMaterial;
        var texture = material.GetTexture("_SpikeTex");
        check(material.shader.name == "PeakFortnite/SupplyFlashSpikes" &&
              texture?.name == "T_Flash_Spike_01" && texture.width == 64 &&
              texture.height == 256 &&
              Mathf.Approximately(material.GetVector("_SpikeShape").x, 0.25f) &&
              spikes.GetComponentsInChildren<MeshRenderer>().All(
                  r => r.sharedMaterial == material),
            "the flash spikes share the original translucent texture and the authored one-to-four sprite shape");
        var block = new MaterialPropertyBlock();
        var startPosition = child.position;
        var startScale = child.localScale.y;
        burst.SetElapsed(0.06f);
        renderer.GetPropertyBlock(block);
        var parameters = block.GetVector("_SpikeParams");
        // The xyz of _SpikeParams is read as the spike's velocity. After 0.06 s the position must
        // equal start plus velocity × 0.06 within 2 mm, w must still be 1, and the spike must have
        // grown.
        var travel = (Vector3)parameters;
        check(Vector3.Distance(child.position, startPosition + travel * 0.06f) < 0.002f &&
              travel.magnitude > 0.1f && Mathf.Approximately(parameters.w, 1f) &&
              child.localScale.y > startScale,
            "flash spikes grow and travel along their authored velocity before the fade");
        burst.SetElapsed(0.095f);
        renderer.GetPropertyBlock(block);
        // Life fraction is recovered from height as (scale y / 2 − 0.6) / 1.4. Alpha must then
        // equal 1 − InverseLerp(0.7, 1, fraction); for a height of 3.6 that is fraction 0.857 and
        // alpha 1 − 0.524 = 0.476.
        var lifeFraction = (child.localScale.y / 2f - 0.6f) / 1.4f;
        check(Mathf.Abs(block.GetVector("_SpikeParams").w -
                  (1f - Mathf.InverseLerp(0.7f, 1f, lifeFraction))) < 0.002f,
            "flash spikes use the authored final 30% alpha falloff");
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            var capture = UnityEngine.Object.Instantiate(child.gameObject,
                child.position + Vector3.up * 40f, Quaternion.identity);
            try
            {
                // The copy renders with fixed parameters, w at 1 and travel straight up, rather
                // than with the block read at 0.095 s.
                block.SetVector("_SpikeParams", new(0f, 1f, 0f, 1f));
                capture.GetComponent<MeshRenderer>().SetPropertyBlock(block);
                ChestValidationCapture.Run(capture, "native-Supply-spike", null, 6f, 640, 100);
            }
            finally
            {
                capture.SetActive(false);
                UnityEngine.Object.Destroy(capture);
            }
        }
        // At 0.15 s every spike must be inactive.
        burst.SetElapsed(0.15f);
        check(spikes.Cast<Transform>().All(child => !child.gameObject.activeSelf),
            "flash spikes finish by the source 150 ms ceiling");
    }

    /// <summary>
    /// Checks a fresh hinge opening that is still running. The closed model is animated on a
    /// private opening mesh; one advance reaches the reference mid-motion sample, and a further
    /// advance finishes the opening and swaps in the opened model.
    /// </summary>
    private static void ValidateHingeMotion(GameObject root,
        ChestPresentation view, Action<bool, string> check)
    {
        var kind = view.Kind;
        var entry = ChestReplacement.Definition(kind);
        check(view.HingeOpeningActive && view.ClosedActive &&
              !view.OpenedActive && !view.GlowActive && !view.Loop.isPlaying,
            "fresh " + kind +
            " chest starts animated hinge with the proximity glow and loop already stopped");
        // Single throws unless exactly one filter holds a mesh named after the definition's model
        // plus " opening mesh".
        var moving = root.GetComponentsInChildren<MeshFilter>().Single(
            filter => filter.sharedMesh?.name == entry.Model + " opening mesh");
        var openingMesh = moving.sharedMesh;
        // Mesh.vertices returns a copy, so closed keeps the pose from before any advance.
        var closed = openingMesh.vertices;
        // A fixed step moves the hinge to the moment of the reference sample, which
        // HingePeakMatches compares through two marked vertices.
        view.AdvanceHingeOpening(0.23570226f);
        // Blue has its own pivot; every other hinged kind uses the second one.
        var pivot = kind == "Blue"
            ? new Vector3(0f, 0.36f, 0.32f)
            : new(0f, 0.40539384f, 0.36929572f);
        check(HingePeakMatches(openingMesh, closed, pivot),
            kind + " chest source hinge and jump match the original mid-motion sample");
        ChestValidationCapture.Run(root, kind + "-opening", null, 6f);
        // The second step must complete the motion. The hinge and closed model are off, the opened
        // model is present, and the moving filter no longer holds the private mesh.
        view.AdvanceHingeOpening(0.33333334f);
        check(!view.HingeOpeningActive && !view.ClosedActive &&
              view.OpenedActive &&
              moving.sharedMesh != openingMesh &&
              root.GetComponentsInChildren<MeshFilter>().Any(
                  f => f.sharedMesh?.name == entry.OpenModel),
            kind +
            " chest settles on its opened model and releases the private mesh");
    }

    /// <summary>
    /// Checks the whole rare opening. It covers the ray mesh and textures, the placement, the spark
    /// simulation against reference samples, the live spark batch, the cross flare and radial glow
    /// timelines, and the tail emitters, and it ends by requiring the burst to be released at 1.5
    /// s.
    /// </summary>
    private static void ValidateRareRays(GameObject chest, RareChestRays rays,
        Action<bool, string> check)
    {
        var mesh = rays.GetComponentsInChildren<MeshFilter>().Single(
            x => x.sharedMesh.name == "S_FX_RareLootEdge_M");
        var material = mesh.GetComponent<MeshRenderer>().sharedMaterial;
        var lines = material.GetTexture("_Lines");
        var noise = material.GetTexture("_Noise");
        check(mesh.sharedMesh.name == "S_FX_RareLootEdge_M" &&
              mesh.sharedMesh.vertexCount == 387 &&
              material.shader.name == "PeakFortnite/RareChestRays" &&
              lines?.name == "T_InTheZone_LightRays_01" && lines.width == 512 &&
              lines.height == 64 && noise?.name == "T_NoisePack_01" &&
              noise.width == 512,
            "rare opening uses the original ray geometry and both material textures");
        // A lossyScale of exactly one means no parent scales the rays.
        check(Vector3.Distance(chest.transform.position,
                  rays.transform.position) < 0.001f &&
              rays.transform.lossyScale == Vector3.one,
            "rare rays spawn at the chest origin at authored unit scale");
        // The ray copy keeps the original rotation and is lifted 40 m for its capture.
        var capture = UnityEngine.Object.Instantiate(mesh.gameObject,
            mesh.transform.position + Vector3.up * 40f,
            mesh.transform.rotation);
        try
        {
            ChestValidationCapture.Run(capture,
                "Blue-opening-rays", null, 6f, 640, 180);
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
        // The reference samples drive RareSparkSimulation directly, apart from the live sparks
        // checked next.
        ValidateRareSparkMotion(check);

        var sparks = rays.Sparks;
        // All 30 sparks must be alive at the start.
        check(sparks != null && sparks.ActiveCount == 30,
            "rare opening starts all 30 source sparks in a single batch");
        // The whole batch draws from one mesh. Its vertex positions are copied before the 0.04 s
        // step for comparison afterwards.
        var sparkMesh = sparks.GetComponent<MeshFilter>().sharedMesh;
        var sparkStarts = sparkMesh.vertices;
        sparks.SetElapsed(0.04f);
        // 120 vertices is four per spark for 30 sparks. Some uv2 sizes must be taller than wide,
        // and more than 100 vertices must move over 1 cm, which is a squared length of 0.0001.
        check(sparkMesh.vertexCount == 120 &&
              sparkMesh.uv2.Any(size => size.y > size.x) &&
              sparkMesh.vertices.Where((v, i) =>
                  (v - sparkStarts[i]).sqrMagnitude > 0.0001f).Count() > 100,
            "source spark batch moves and stretches along velocity");
        // A new object borrows the batch mesh and its material, so the capture draws only the
        // sparks.
        capture = new("Private rare spark capture");
        capture.transform.position = sparks.transform.position +
            Vector3.up * 40f;
        capture.AddComponent<MeshFilter>().sharedMesh = sparkMesh;
        var sparkRenderer = capture.AddComponent<MeshRenderer>();
        sparkRenderer.sharedMaterial = sparks.GetComponent<MeshRenderer>()
            .sharedMaterial;
        try
        {
            check(sparkRenderer.sharedMaterial.shader.name ==
                    "PeakFortnite/RareChestSparks",
                "rare sparks bind the translated Niagara sprite material");
            ChestValidationCapture.Run(capture,
                "Blue-opening-sparks", null, 6f, 640, 80);
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }

        // The null-conditional read yields null when there is no cross flare, which the check
        // reports as a failure.
        var flare = rays.CrossFlare?.Renderer;
        check(flare != null,
            "rare opening creates the single original cross flare sprite");
        var flareMaterial = flare.sharedMaterial;
        var flareTexture = flareMaterial.GetTexture("_FlareMask");
        var settings = flareMaterial.GetVector("_FlareSettings");
        check(flareMaterial.shader.name == "PeakFortnite/RareChestCrossFlare" &&
              flareTexture?.name == "T_Cross_Flare" && flareTexture.width == 256 &&
              settings == new Vector4(1.68f, 1.5f, 0.3f, 1f) &&
              Vector3.Distance(flare.transform.position,
                  rays.transform.position + Vector3.up * 0.3f)
                  < 0.001f,
            "cross flare binds the source texture, depth fades, prescale and camera offset");
        var flareBlock = new MaterialPropertyBlock();
        flare.GetPropertyBlock(flareBlock);
        // Before any SetElapsed the flare must have zero size and a colour with w of 0.
        check(flareBlock.GetVector("_ParticleSize") == Vector4.zero &&
              flareBlock.GetVector("_ParticleColor").w == 0f,
            "cross flare starts at zero size and opacity");
        // 0.1175 s is half of the 0.235 s cutoff checked below, and size and opacity must match
        // the reference values there.
        rays.SetElapsed(0.1175f);
        flare.GetPropertyBlock(flareBlock);
        var flareSize = flareBlock.GetVector("_ParticleSize");
        var flareColor = flareBlock.GetVector("_ParticleColor");
        check(Mathf.Abs(flareSize.x - 3.94804f) < 0.0001f &&
              Mathf.Abs(flareSize.y - 2.36435f) < 0.0001f &&
              Mathf.Abs(flareColor.w - 1f) < 0.0001f,
            "cross flare matches the original Niagara size and opacity at half life");
        capture = UnityEngine.Object.Instantiate(flare.gameObject,
            flare.transform.position + Vector3.up * 40f,
            flare.transform.rotation);
        try
        {
            var captureRenderer = capture.GetComponent<MeshRenderer>();
            // The copy receives the original's local bounds as well as its property block before
            // capture.
            captureRenderer.localBounds = flare.localBounds;
            captureRenderer.SetPropertyBlock(flareBlock);
            var masked = ChestValidationCapture.Run(capture,
                "Blue-opening-cross", null, 6f, 640, 150);
            // Swapping the mask for a black texture must lower the lit count by more than 150
            // pixels compared with the masked render.
            flareBlock.SetTexture("_FlareMask", Texture2D.blackTexture);
            captureRenderer.SetPropertyBlock(flareBlock);
            var unmasked = ChestValidationCapture.Run(capture,
                "Blue-opening-cross-no-mask", null, 6f, 640, 0);
            check(masked > unmasked + 150,
                "cross flare is visible in the native renderer and its source mask controls opacity");
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
        // The flare must still be enabled 1 ms before 0.235 s and disabled at 0.235 s.
        rays.SetElapsed(0.234f);
        check(flare.enabled, "cross flare lasts to just before the authored cutoff");
        rays.SetElapsed(0.235f);
        check(!flare.enabled,
            "cross flare releases independently at the original 235 ms cutoff");
        var glow = rays.RadialGlow?.Renderer;
        // The glow must be enabled, use hardness 1.338073, and carry the exact settings vector
        // given here.
        check(glow != null && glow.enabled &&
              Mathf.Abs(glow.sharedMaterial.GetFloat("_RadialHardness") -
                  1.338073f) < 0.00001f &&
              glow.sharedMaterial.GetVector("_FlareSettings") ==
                  new Vector4(1.68f, 0f, 0.2f, 1f),
            "rare radial glow uses the original hardness, prescale, camera offset and intersection fade");
        // 0.25 s is half of the glow's 0.5 s life.
        rays.SetElapsed(0.25f);
        glow.GetPropertyBlock(flareBlock);
        var glowSize = flareBlock.GetVector("_ParticleSize");
        check(Mathf.Abs(glowSize.x - 2.33765f) < 0.0001f &&
              Mathf.Abs(flareBlock.GetVector("_ParticleColor").w - 0.00624901240f) <
                  0.00001f,
            "radial glow follows the original size and half-life fade");
        capture = UnityEngine.Object.Instantiate(glow.gameObject,
            glow.transform.position + Vector3.up * 40f, glow.transform.rotation);
        try
        {
            var captureRenderer = capture.GetComponent<MeshRenderer>();
            captureRenderer.localBounds = glow.localBounds;
            captureRenderer.SetPropertyBlock(flareBlock);
            ChestValidationCapture.Run(capture, "Blue-opening-radial-glow", null,
                6f, 640, 40);
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
        rays.SetElapsed(0.499f);
        check(glow.enabled, "radial glow remains active just before its original cutoff");
        rays.SetElapsed(0.5f);
        check(!glow.enabled,
            "radial glow expires at the original half-second cutoff");
        rays.SetElapsed(0.599f);
        check(mesh.GetComponent<MeshRenderer>().enabled,
            "rare ray is still active just before the original lifetime");
        rays.SetElapsed(0.6f);
        // At 0.6 s the ray renderer is off, and fewer than 30 sparks remain alive.
        check(!mesh.GetComponent<MeshRenderer>().enabled && sparks.ActiveCount < 30,
            "rare ray hides at 0.6 s while the remaining sparks run out their own lifetimes");
        // The tail checks set elapsed times between 0 and 1.35 s, so the final check at 1.5 s
        // comes after them.
        ValidateRareOpeningTail(rays, check);
        rays.SetElapsed(1.5f);
        check(sparks.ActiveCount == 0 && !rays.gameObject.activeSelf,
            "the opening burst releases after the final possible spark expires");
    }

    /// <summary>
    /// Checks the four tail emitters of the rare opening: hot centre, wide flare, ten sand
    /// flipbooks and a point light. Each is checked at fixed times, including that each switches
    /// off on its own schedule.
    /// </summary>
    private static void ValidateRareOpeningTail(RareChestRays rays,
        Action<bool, string> check)
    {
        var tail = rays.Tail;
        check(tail != null,
            "the four remaining rare opening emitters load");
        var center   = tail.HotCenter;
        var flare    = tail.Flare;
        var sand     = tail.Flipbook(0);
        var light    = tail.PointLight;
        var block = new MaterialPropertyBlock();
        var sandTexture = sand.sharedMaterial.GetTexture("_MainTex");
        // The burst is set back to 0 for the initial states.
        rays.SetElapsed(0f);
        center.GetPropertyBlock(block);
        // The hot centre must share the first material from RebootFlare(true), start with w of
        // ColorId at 0, and have an x scale of 1.59248.
        check(center.sharedMaterial == ChestSourceMaterials.RebootFlare(true).Item1 &&
              block.GetVector(ChestOpeningParticles.ColorId).w == 0f &&
              Mathf.Abs(center.transform.localScale.x - 1.59248f) < 0.0001f,
            "Empty002 reuses the Reboot shader and starts at its source size with zero opacity");
        // Ten flipbooks must be active, and the atlas only has to divide evenly into 8 × 8 cells.
        check(tail.ActiveFlipbooks == 10 &&
              sand.sharedMaterial.name == "MI_MagicSUV" &&
              sandTexture?.name == "T_Inky_Smoke_SubUV_8x8" &&
              sandTexture.width % 8 == 0 && sandTexture.height % 8 == 0,
            "Empty007 starts ten particles on the original 8x8 atlas");
        // The light must be a point light with range 2.5 and intensity 0, placed 0.5 m above the
        // rays.
        check(light.type == LightType.Point && light.range == 2.5f &&
              light.intensity == 0f &&
              Vector3.Distance(light.transform.position,
                  rays.transform.position + Vector3.up * 0.5f) < 0.001f,
            "Empty has the original point light position, range and initial darkness");
        check(flare.sharedMaterial.name == "M_Flare" &&
              flare.sharedMaterial.GetTexture("_MainTex")?.name == "T_Flare3" &&
              Mathf.Abs(flare.transform.localScale.x - 3.093615f) < 0.0001f,
            "Empty006 uses T_Flare3 and the source opening size");
        // At 0.25 s the flare must have grown to 4.44192 by 3.06796, wider than tall.
        rays.SetElapsed(0.25f);
        check(Mathf.Abs(flare.transform.localScale.x - 4.44192f) < 0.001f &&
              Mathf.Abs(flare.transform.localScale.y - 3.06796f) < 0.001f,
            "Empty006 grows horizontally with its source size curve");
        // The timeline steps back to 0.125 s for the sprite captures.
        rays.SetElapsed(0.125f);
        CaptureRareSprite(center, "Blue-opening-hot-center");
        CaptureRareSprite(flare, "Blue-opening-flare3");
        rays.SetElapsed(0.425f);
        sand.GetPropertyBlock(block);
        // SubImageId holds the flipbook frame; at 0.425 s it must be a whole number strictly
        // between 0 and 64, with opacity above 0.
        var frame = block.GetFloat(ChestOpeningParticles.SubImageId);
        check(frame > 0f && frame < 64f && frame == (int)frame &&
              block.GetVector(ChestOpeningParticles.ColorId).w > 0f,
            "Empty007 advances through whole atlas frames with source opacity");
        var flipbookColor = CaptureRareFlipbooks(tail);
        check(flipbookColor > 100,
            $"the ten source flipbooks add color to {flipbookColor} pixels in native PEAK");
        // Still at 0.425 s, the hot centre must be off while the flare stays on. The light must be
        // at intensity 3 with red near 0.1 and green near 0.25.
        check(!center.enabled && flare.enabled &&
              Mathf.Abs(light.intensity - 3f) < 0.01f &&
              Mathf.Abs(light.color.r - 0.1f) < 0.002f &&
              Mathf.Abs(light.color.g - 0.25f) < 0.002f,
            "the hot center expires at .4s and the point light reaches its source blue pulse");
        rays.SetElapsed(0.5f);
        check(!flare.enabled && light.enabled && tail.ActiveFlipbooks == 10,
            "the wide flare expires at .5s while the point light and flipbooks continue");
        // At 0.851 s the light is off, some but not all ten flipbooks remain, and the burst object
        // is still active.
        rays.SetElapsed(0.851f);
        check(!light.enabled && tail.ActiveFlipbooks is > 0 and < 10 &&
              rays.gameObject.activeSelf,
            "the point light expires independently and the flipbooks retain their individual lifetimes");
        rays.SetElapsed(1.35f);
        check(tail.ActiveFlipbooks == 0,
            "all ten flipbook particles expire within their source lifetime range");
    }

    /// <summary>
    /// Renders a copy of one sprite 40 m above it, with the original's property block so the copy
    /// shows its current animated values. It views along Vector3.back and passes minimumVisible,
    /// 100 unless given, as the capture's final argument.
    /// </summary>
    private static void CaptureRareSprite(Renderer renderer, string label, int minimumVisible = 100)
    {
        var capture = UnityEngine.Object.Instantiate(renderer.gameObject,
            renderer.transform.position + Vector3.up * 40f, Quaternion.identity);
        try
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            capture.GetComponent<Renderer>().SetPropertyBlock(block);
            ChestValidationCapture.Run(capture, label, Vector3.back, 0f, 640, minimumVisible);
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
    }

    /// <summary>
    /// Samples the gold opening burst at 0.125, 0.425, 0.5 and 0.851 seconds. It uses the same
    /// layout as the rare tail but the gold colour, scale and light values.
    /// </summary>
    private static void ValidateGoldOpening(ChestOpeningParticles burst,
        Action<bool, string> check)
    {
        var block = new MaterialPropertyBlock();
        burst.SetElapsed(0.125f);
        burst.HotCenter.GetPropertyBlock(block);
        var color = block.GetVector(ChestOpeningParticles.ColorId);
        // At 0.125 s the hot centre must use the shared RebootFlare material and have x scale
        // 2.04074. Its colour must have red at 1.5 and visible opacity.
        check(burst.HotCenter.sharedMaterial ==
                  ChestSourceMaterials.RebootFlare(true).Item1 &&
              Mathf.Abs(burst.HotCenter.transform.localScale.x - 2.04074f) < 0.0001f &&
              Mathf.Abs(color.x - 1.5f) < 0.0001f && color.w > 0f,
            "gold hot-center sprite uses the original warm color and size");
        check(burst.Flare.enabled &&
              burst.Flare.sharedMaterial.GetTexture("_MainTex")?.name == "T_Flare3" &&
              burst.RadialGlow.enabled &&
              Mathf.Abs(burst.RadialGlow.sharedMaterial.GetFloat("_RadialHardness") -
                  1.338073f) < 0.0001f,
            "gold burst binds the authored wide flare and radial glow");
        CaptureRareSprite(burst.HotCenter, "Gold-opening-hot-center");
        CaptureRareSprite(burst.Flare, "Gold-opening-flare3");
        var glow = burst.RadialGlow;
        glow.GetPropertyBlock(block);
        var capture = UnityEngine.Object.Instantiate(glow.gameObject,
            glow.transform.position + Vector3.up * 40f, Quaternion.identity);
        try
        {
            capture.GetComponent<Renderer>().SetPropertyBlock(block);
            ChestValidationCapture.Run(capture, "Gold-opening-radial-glow",
                Vector3.back, 0f, 640, 40);
        }
        finally
        {
            capture.SetActive(false);
            UnityEngine.Object.Destroy(capture);
        }
        burst.SetElapsed(0.425f);
        // At 0.425 s the hot centre is off, while both flares and the light stay on. The light has
        // range 2.5, intensity 3, and more red than green.
        check(!burst.HotCenter.enabled && burst.Flare.enabled &&
              burst.RadialGlow.enabled && burst.PointLight.enabled &&
              burst.PointLight.range == 2.5f &&
              Mathf.Abs(burst.PointLight.intensity - 3f) < 0.01f &&
              burst.PointLight.color.r > burst.PointLight.color.g,
            "gold light retains its warm source pulse after the hot-center sprite expires");
        // At 0.5 s both flares end while the light continues, and at 0.851 s the light ends too.
        burst.SetElapsed(0.5f);
        check(!burst.Flare.enabled && !burst.RadialGlow.enabled &&
              burst.PointLight.enabled,
            "gold flares expire before the light");
        burst.SetElapsed(0.851f);
        check(!burst.PointLight.enabled,
            "gold opening light expires independently");
    }

    /// <summary>
    /// Checks the Underworld chest first in its already-open state, then through a fresh search.
    /// Expected vertex positions are recomputed with a local Pose function, using the vertex
    /// colours that mark body and lid.
    /// </summary>
    private static void ValidateStyxOpening(GameObject root, Luggage luggage,
        ChestPresentation view, FieldInfo state, Action<bool, string> check)
    {
        var definition = ChestReplacement.Definition("Ancient");
        // Finds a model's filter by the object name "Fortnite source " plus the model, including
        // inactive children. Single throws unless exactly one matches.
        MeshFilter Surface(string model) =>
            root.GetComponentsInChildren<MeshFilter>(true).Single(filter =>
                filter.gameObject.name == "Fortnite source " + model);
        var closed = Surface(definition.Model);
        var opened = Surface(definition.OpenModel);
        var rest = closed.sharedMesh.vertices;
        var colors = closed.sharedMesh.colors;
        // The blue vertex colour marks the parts: 0 for the body and 1 for the lid. The first
        // vertex of each part is tracked.
        var bodyIndex = Array.FindIndex(colors, color => color.b == 0f);
        var lidIndex = Array.FindIndex(colors, color => color.b == 1f);
        var pivot = new Vector3(0f, 0.43f, 0.3f);
        // Reference pose at progress 0–1. hinge = √progress; lid vertices turn 25.2 × hinge
        // degrees about X through the pivot, and every vertex's height from the pivot is scaled by
        // a damped wave. At progress 0.16, hinge is 0.4, the lid turns 10.08 degrees and the
        // factor is 1 + 0.16 × 0.84² × 0.4 × sin(5.0265) ≈ 0.957. At progress 1 the factor is
        // exactly 1.
        Vector3 Pose(Vector3 vertex, bool rotates, float progress)
        {
            var hinge = Mathf.Sqrt(progress);
            var offset = vertex - pivot;
            if (rotates)
                offset = Quaternion.AngleAxis(25.2f * hinge, Vector3.right) * offset;
            offset.y *= 1f + 0.16f * (1f - progress) * (1f - progress) * hinge *
                Mathf.Sin(12.566371f * hinge);
            return pivot + offset;
        }
        // The opened model must hold the body at rest and the lid at the full 25.2-degree pose,
        // within 0.1 mm, with no hinge running.
        var terminal = opened.sharedMesh.vertices;
        check(!view.HingeOpeningActive && !closed.gameObject.activeSelf &&
              opened.gameObject.activeSelf &&
              Vector3.Distance(terminal[bodyIndex], rest[bodyIndex]) < 0.0001f &&
              Vector3.Distance(terminal[lidIndex],
                  Pose(rest[lidIndex], true, 1f)) < 0.0001f,
            "synchronized Underworld opening uses the terminal blue-mask lid pose immediately");
        check(view.OpeningParticles == null,
            "synchronized Underworld opening skips the burst");
        var block = new MaterialPropertyBlock();
        // The terminal pose's property block must carry black emission.
        opened.GetComponent<Renderer>().GetPropertyBlock(block);
        check(block.GetColor("_EmissionColor") == Color.black,
            "terminal Underworld pose remains unlit by its original emission map");
        // Closed followed by a fresh Open must restart the motion on the closed model and hide the
        // opened one.
        state.SetValue(luggage, Luggage.LuggageState.Closed);
        ChestReplacement.StateChanged(luggage, false);
        state.SetValue(luggage, Luggage.LuggageState.Open);
        ChestReplacement.StateChanged(luggage, true);
        check(view.HingeOpeningActive && closed.gameObject.activeSelf &&
              !opened.gameObject.activeSelf,
            "a fresh Underworld search starts the half-second source vertex motion");
        var particles = view.OpeningParticles;
        // A repeated fresh report must keep the same burst object instead of creating another.
        ChestReplacement.StateChanged(luggage, true);
        check(particles != null && view.OpeningParticles == particles,
            "fresh Underworld search starts the five-emitter burst once");
        ValidateUnderworldBurst(particles, check);
        // 0.08 s of the half-second motion is progress 0.16, which Pose reproduces for both the
        // tracked body and lid vertices.
        view.AdvanceHingeOpening(0.08f);
        var moving = closed.sharedMesh.vertices;
        check(Vector3.Distance(moving[bodyIndex],
                  Pose(rest[bodyIndex], false, 0.16f)) < 0.0001f &&
              Vector3.Distance(moving[lidIndex],
                  Pose(rest[lidIndex], true, 0.16f)) < 0.0001f,
            "Underworld lid follows its square-root hinge and the body follows the source rebound");
        ChestValidationCapture.Run(root, "Ancient-opening-pose", null, 6f);
        // A further 0.5 s goes past the remaining time. The opening must settle with the opened
        // model shown and the closed filter back on the definition's model mesh.
        view.AdvanceHingeOpening(0.5f);
        check(!view.HingeOpeningActive && opened.gameObject.activeSelf &&
              closed.sharedMesh.name == definition.Model,
            "Underworld opening settles on the terminal model and releases the animated mesh");
        ChestValidationCapture.Run(root, "Ancient-opened", null, 6f);
    }

    /// <summary>
    /// Samples the Underworld burst at 0.1, 0.12, 0.21, 0.35 and 0.79 seconds. The inner flares,
    /// sand, wide flare, light and glow must each start and end in that order.
    /// </summary>
    private static void ValidateUnderworldBurst(ChestOpeningParticles burst,
        Action<bool, string> check)
    {
        burst.SetElapsed(0.1f);
        // At 0.1 s the hot centre, darken and glow are on, while no sand is active and the wide
        // flare is off.
        check(burst.HotCenter.enabled && burst.Darken.enabled &&
              burst.RadialGlow.enabled && burst.ActiveDust == 0 &&
              !burst.Flare.enabled,
            "Underworld point, glow and inner flares precede the sand and wide flare");
        check(burst.HotCenter.sharedMaterial ==
                  ChestSourceMaterials.RebootFlare(true).Item1 &&
              burst.Darken.sharedMaterial.name == "M_Darken_Gradient_Inst" &&
              Mathf.Abs(burst.HotCenter.transform.localScale.x - 3.36f) < 0.0001f &&
              Vector3.Distance(burst.PointLight.transform.position,
                  burst.transform.position + Vector3.up * 0.15f) < 0.001f,
            "Underworld reuses the Hot Center shader at authored size and has a separate darken and light position");
        burst.SetElapsed(0.12f);
        // At 0.12 s all ten sand particles have started, while the wide flare is still off.
        check(burst.ActiveDust == 10 && !burst.Flare.enabled,
            "ten authored sand particles begin before the wide flare");
        burst.SetElapsed(0.21f);
        var dust = burst.Dust;
        var material = dust.sharedMaterial;
        check(burst.Flare.enabled &&
              material.GetTexture("_Mist")?.name == "T_FallingMist_8x8_01" &&
              material.GetTexture("_Clouds")?.name == "T_Inky_Smoke_Tile2" &&
              material.GetTexture("_Displacement")?.name == "T_PerlinRGB_Displacement" &&
              material.GetTexture("_Sand")?.name == "T_SandDust_Dots_Small" &&
              material.GetTexture("_Noise")?.name == "Simple_Perlin_M",
            "Underworld wide flare begins separately and sand binds all five original textures");
        CaptureRareSprite(burst.HotCenter, "Ancient-opening-hot-center");
        CaptureRareSprite(burst.Flare, "Ancient-opening-flare3", 35);
        // The darken sprite must lower green in over 100 pixels, and the dust must raise red in
        // over 25.
        check(CaptureOpeningSpriteDifference(burst.Darken,
                  "Ancient-opening-darken", true) > 100,
            "Underworld darken sprite attenuates the scene behind it");
        check(CaptureOpeningSpriteDifference(dust,
                  "Ancient-opening-sand", false) > 25,
            "Underworld dust adds visible color in native PEAK");
        burst.SetElapsed(0.35f);
        // At 0.35 s both inner flares are off, while the glow and the light at intensity 3
        // continue.
        check(!burst.HotCenter.enabled && !burst.Darken.enabled &&
              burst.RadialGlow.enabled && burst.PointLight.enabled &&
              Mathf.Abs(burst.PointLight.intensity - 3f) < 0.01f,
            "Underworld light and outer effects outlive the .28-second inner flares");
        burst.SetElapsed(0.79f);
        check(burst.ActiveDust == 0 && !burst.PointLight.enabled &&
              !burst.Flare.enabled && !burst.RadialGlow.enabled,
            "all Underworld layers expire within the recovered window");
    }

    /// <summary>
    /// Renders a copy of a sprite twice: once with its current block and once with the ColorId
    /// colour set to zero. It reads both image files back and counts pixels that changed by more
    /// than 2. A darkening sprite is counted where green fell, with a mid-grey unlit quad behind it
    /// to darken; any other sprite is counted where red rose.
    /// </summary>
    private static int CaptureOpeningSpriteDifference(Renderer renderer,
        string label, bool darkens)
    {
        var subject = new GameObject("Private opening sprite comparison");
        // LoadImage resizes the texture to the decoded image, so a 2 × 2 start is enough.
        var image = new Texture2D(2, 2, TextureFormat.RGB24, false);
        Material backdrop = null;
        // Each capture is written to the file at CapturePath and decoded here, and a failed decode
        // throws.
        Color32[] Capture(string name)
        {
            ChestValidationCapture.Run(subject, name, Vector3.back, 0f, 640, 0);
            if (!ImageConversion.LoadImage(image,
                    File.ReadAllBytes(ChestValidationCapture.CapturePath(name))))
                throw new InvalidOperationException("Opening sprite readback failed");
            return image.GetPixels32();
        }
        try
        {
            subject.transform.position = renderer.transform.position + Vector3.up * 40f;
            var copy = UnityEngine.Object.Instantiate(renderer.gameObject,
                subject.transform.position, Quaternion.identity, subject.transform);
            var copyRenderer = copy.GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            copyRenderer.SetPropertyBlock(block);
            if (darkens)
            {
                var backing = GameObject.CreatePrimitive(PrimitiveType.Quad);
                backing.transform.SetParent(subject.transform, false);
                // The grey quad sits 0.5 m along the copy's forward at 1.2 times the copy's scale.
                backing.transform.localPosition = Vector3.forward * 0.5f;
                backing.transform.localScale = copy.transform.localScale * 1.2f;
                backdrop = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                backdrop.SetColor("_BaseColor", new(0.55f, 0.55f, 0.55f, 1f));
                backing.GetComponent<Renderer>().sharedMaterial = backdrop;
            }
            var on = Capture(label);
            block.SetVector(ChestOpeningParticles.ColorId, Vector4.zero);
            copyRenderer.SetPropertyBlock(block);
            var off = Capture(label + "-control");
            // Zip pairs the two captures pixel by pixel. Subtracting Color32 byte channels gives
            // an int, and negative differences are dropped by the > 2 filter.
            return on.Zip(off, (lit, unlit) =>
                    darkens ? unlit.g - lit.g : lit.r - unlit.r)
                .Count(delta => delta > 2);
        }
        finally
        {
            // DestroyImmediate removes the copy, backdrop and readback texture at once, before the
            // caller's next capture.
            UnityEngine.Object.DestroyImmediate(subject);
            UnityEngine.Object.DestroyImmediate(backdrop);
            UnityEngine.Object.DestroyImmediate(image);
        }
    }

    /// <summary>
    /// Copies all ten sand flipbooks under one parent 40 m above the tail and captures them with
    /// their current blocks. It captures again with the atlas replaced by black, and returns how
    /// many pixels have a higher blue channel in the first image.
    /// </summary>
    private static int CaptureRareFlipbooks(ChestOpeningParticles tail)
    {
        var parent = new GameObject("Private rare flipbook capture");
        var image = new Texture2D(2, 2, TextureFormat.RGB24, false);
        Color32[] Capture(string label)
        {
            ChestValidationCapture.Run(parent, label, Vector3.back, 0f, 640, 0);
            if (!ImageConversion.LoadImage(image,
                    File.ReadAllBytes(ChestValidationCapture.CapturePath(label))))
                throw new InvalidOperationException("Rare flipbook capture readback failed");
            return image.GetPixels32();
        }
        try
        {
            parent.transform.position = tail.transform.position + Vector3.up * 40f;
            var block = new MaterialPropertyBlock();
            var renderers = new Renderer[10];
            for (var i = 0; i < renderers.Length; i++)
            {
                var particle = tail.Flipbook(i);
                // Each copy is turned i × 33 degrees about Z, from 0 to 297, so the ten sprites
                // fan out around the shared centre.
                var copy = UnityEngine.Object.Instantiate(particle.gameObject,
                    parent.transform.position, Quaternion.Euler(0f, 0f, i * 33f),
                    parent.transform);
                renderers[i] = copy.GetComponent<Renderer>();
                particle.GetPropertyBlock(block);
                renderers[i].SetPropertyBlock(block);
            }
            var on = Capture("Blue-opening-magic-subuv");
            // Hiding the atlas binding proves the increase is flipbook color
            // rather than one of the other opening emitters that can overlap.
            foreach (var renderer in renderers)
            {
                renderer.GetPropertyBlock(block);
                block.SetTexture("_MainTex", Texture2D.blackTexture);
                renderer.SetPropertyBlock(block);
            }
            var off = Capture("Blue-opening-magic-subuv-control");
            // Counts pixels whose blue channel is higher with the real atlas bound.
            return on.Zip(off, (lit, unlit) => lit.b - unlit.b).Count(delta => delta > 0);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(image);
            UnityEngine.Object.DestroyImmediate(parent);
        }
    }

    /// <summary>
    /// Compares RareSparkSimulation with fixed reference samples. It checks the axis conversion
    /// first, then simulates six sparks at 120 Hz and 30 Hz and compares position, velocity, size,
    /// alpha and lifetime.
    /// </summary>
    private static void ValidateRareSparkMotion(Action<bool, string> check)
    {
        // Metres divides by 100 and reorders axes: 100 units along x give 1 m right, along y 1 m
        // back, and along z 1 m up.
        check(RareSparkSimulation.Metres(Vector3.right * 100f) == Vector3.right &&
              RareSparkSimulation.Metres(Vector3.up * 100f) == Vector3.back &&
              RareSparkSimulation.Metres(Vector3.forward * 100f) == Vector3.up,
            "rare spark world axes match the original chest mesh coordinate conversion");
        var path = Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests");
        var simulation = new RareSparkSimulation(path);
        var offset = RareSparkSimulation.FieldOffset(0x12345678u);
        // Each tuple holds the frame rate, spark index and frame count, then the expected
        // position, velocity, size, alpha and lifetime. The rows pair up in time: 12 frames at 120
        // Hz and 3 at 30 Hz are both 0.1 s, and 24 and 6 frames are both 0.2 s.
        foreach (var sample in new[]
        {
            (120, 0, 1, new Vector3(-3.531734f, 10.449677f, 37.286594f),
                new Vector3(-150.90259f, 653.703f, 267.02454f),
                new Vector2(0.798857f, 8.69875f), 0.180736f, 0.4488086f),
            (120, 29, 12, new Vector3(17.73039f, 1.183155f, 70.08244f),
                new Vector3(72.94504f, 5.292635f, 201.53645f),
                new Vector2(0.867272f, 2.38981f), 0.756818f, 0.4198722f),
            (120, 17, 24, new Vector3(-34.0947f, -7.429077f, 32.10029f),
                new Vector3(-44.5605f, -16.02403f, -35.64433f),
                new Vector2(0.500387f, 2.970742f), 0.203620f, 0.3381628f),
            (30, 0, 1, new Vector3(-6.411301f, 22.13938f, 42.25419f),
                new Vector3(-124.11266f, 514.11694f, 215.7841f),
                new Vector2(0.798857f, 24.44685f), 0.724816f, 0.4488086f),
            (30, 29, 3, new Vector3(16.366125f, 1.223016f, 68.11637f),
                new Vector3(82.49223f, 7.776236f, 220.6361f),
                new Vector2(0.867272f, 2.38981f), 0.756818f, 0.4198722f),
            (30, 17, 6, new Vector3(-33.69238f, -7.205455f, 32.67319f),
                new Vector3(-57.22643f, -17.65529f, -28.76331f),
                new Vector2(0.500387f, 2.970742f), 0.20362f, 0.3381628f)
        })
        {
            var frameRate = sample.Item1;
            var deltaTime = 1f / frameRate;
            // The spark index doubles as the spawn argument, with zero origin and world-aligned
            // axes.
            var state = RareSparkSimulation.Spawn(sample.Item2,
                2048u, Vector3.zero,
                Vector3.right, Vector3.up, Vector3.forward);
            // Each step passes 0.5 s plus the frames already taken; at 120 Hz, frame 11 is given
            // 0.5 + 11/120 ≈ 0.5917.
            for (var frame = 0; frame < sample.Item3; frame++)
                simulation.Advance(ref state, deltaTime, 0.5f + deltaTime * frame,
                    offset, sample.Item2, 13398u);
            var error = Vector3.Distance(state.Position, sample.Item4);
            var velocityError = Vector3.Distance(state.Velocity, sample.Item5);
            // Size is multiplied by 100 before comparing it with the reference values in the same
            // units as the position.
            var sizeError = Vector2.Distance(simulation.Size(state) * 100f, sample.Item6);
            var alphaError = Mathf.Abs(simulation.ColorAt(state).a - sample.Item7);
            // The message prints each error, so a failure shows how far off the simulation was for
            // that sample.
            check(error < 0.1f && velocityError < 0.5f && sizeError < 0.002f &&
                  alphaError < 0.0001f && Mathf.Abs(state.Lifetime - sample.Item8) < 0.00001f,
                $"spark motion matches original {frameRate} Hz sample {sample.Item2}/{sample.Item3}: " +
                $"{error:F4} cm, {velocityError:F4} cm/s, {sizeError:F5} cm size, {alphaError:F5} alpha");
        }
    }

    /// <summary>
    /// Compares two vertices of an animated hinge mesh with their closed positions. A red colour of
    /// 0 marks a fixed vertex that must only rise 0.05 m. A red colour of 1 marks a moving vertex
    /// that must turn 23.846825 degrees about X through the pivot and then rise 0.05 m.
    /// </summary>
    private static bool HingePeakMatches(Mesh mesh, Vector3[] closed,
        Vector3 pivot)
    {
        var colors = mesh.colors;
        var fixedIndex = Array.FindIndex(colors, c => c.r == 0);
        var movingIndex = Array.FindIndex(colors, c => c.r == 1);
        // Returns false instead of throwing when either marker colour is missing.
        if (fixedIndex < 0 || movingIndex < 0) return false;
        var vertices = mesh.vertices;
        var lift = new Vector3(0f, 0.05f, 0f);
        var expected = pivot +
            Quaternion.AngleAxis(23.846825f, Vector3.right) *
            (closed[movingIndex] - pivot) + lift;
        // A squared tolerance of 0.00000001 allows 0.1 mm of error for each vertex.
        return (vertices[fixedIndex] - closed[fixedIndex] - lift).sqrMagnitude <
                   0.00000001f &&
               (vertices[movingIndex] - expected).sqrMagnitude < 0.00000001f;
    }

    /// <summary>
    /// Checks the Loot Llama: its mesh tangents and material, the two harvest boxes, range
    /// rejection, five hits that open it through the native RPC once, and the confetti burst up to
    /// its release.
    /// </summary>
    private static void ValidateLlama(GameObject clone,
        ChestPresentation view, Action<bool, string> check)
    {
        var body = clone.GetComponentsInChildren<MeshFilter>().Single(
            filter => filter.sharedMesh?.name == "SM_Lama_Pinata_InGame");
        var tangents = body.sharedMesh.tangents;
        // The body mesh must keep 822 tangents with positive w and 223 with negative w.
        check(tangents.Count(tangent => tangent.w > 0f) == 822 && tangents.Count(
                  tangent => tangent.w < 0f) == 223,
            "Loot Llama preserves both native tangent signs across mirrored texture islands");
        var material = body.GetComponent<MeshRenderer>().sharedMaterial;
        check(ChestSourceMaterials.IsSourceSurface(material) &&
              material.GetTexture("_BumpMap")?.width == 1024 &&
              material.GetTexture("_SpecGlossMap")?.name.StartsWith(
                  "T_Lama_Pinata_InGame_M") == true,
            "Loot Llama uses its original normal and surface mask through the verified native shader path");
        ChestValidationCapture.Run(clone, "native-Llama-profile",
            new(-1f, 0.19f, -0.38f), 2.5f, 1280, 1500);
        Physics.SyncTransforms();
        // The hit boxes are sorted by height, so index 0 is the lower body and index 1 the neck.
        var hitBoxes = clone.GetComponentsInChildren<BoxCollider>().Where(
            view.IsHitBox).OrderBy(box => box.bounds.center.y).ToArray();
        check(hitBoxes.Length == 2,
            "closed llama uses the original body and angled neck for harvesting");
        foreach (var box in hitBoxes)
        {
            var center = box.bounds.center;
            // Each box is probed from 2 m to its left along +x with a 3 m reach, and the hit must
            // name this container and that exact box.
            check(HarvestTargets.TryAim(new(center - Vector3.right * 2f,
                      Vector3.right), 3f, out var bodyHit) &&
                  bodyHit.Container == view && bodyHit.collider == box,
                "the pickaxe contacts the visible llama body or neck");
        }
        // The probe point uses the body's x, the neck's height and a z 0.45 m in front of the
        // llama, which should be empty space.
        var between = new Vector3(hitBoxes[0].bounds.center.x,
            hitBoxes[1].bounds.center.y,
            clone.transform.position.z + 0.45f);
        check(!HarvestTargets.TryAim(new(between - Vector3.right * 2f,
                  Vector3.right), 3f, out var miss) || miss.Container != view,
            "the pickaxe misses the empty side of the llama");
        var character = Character.localCharacter;
        var head = character.Head;
        // A hit from 3 m in front of the head must be refused, leaving health at its full 250.
        check(!view.TryHitContainer(character, head + Vector3.forward * 3f,
                  Vector3.back, out _) && view.Health == 250,
            "out-of-range hit rejected without damage");
        var photon = clone.GetComponent<Photon.Pun.PhotonView>();
        // Keeps an existing view ID and allocates one only when it is 0; the short-circuit decides
        // which.
        check(photon.ViewID != 0 || Photon.Pun.PhotonNetwork.AllocateViewID(photon),
            "fixture has a real Photon RPC view ID");
        // Moves the llama so the body box's centre lands 1.5 m in front of the character's head,
        // where the hits below are made from.
        clone.transform.position += head + Vector3.forward * 1.5f -
            hitBoxes[0].bounds.center;
        // Each hit must take 50 health: 250 drops to 200, 150, 100 and 50, and the fifth hit
        // reaches 0 and is the only one after which the llama reports open.
        for (var hit = 1; hit <= 5; hit++)
        {
            check(view.TryHitContainer(character, head + Vector3.forward * 1.5f,
                      Vector3.back, out _) && view.Health == 250 - 50 * hit &&
                  view.Open == (hit == 5),
                $"classic llama ordinary hit {hit}");
        }
        // After the fifth hit the opening has started once, both boxes are disabled, and a sixth
        // hit is refused.
        check(view.OpeningStarts == 1 &&
              hitBoxes.All(box => !box.enabled) &&
              !view.TryHitContainer(character, head + Vector3.forward * 1.5f,
                  Vector3.back, out _),
            "fifth hit opens through native RPC exactly once and stops targeting");
        var burst = view.LlamaBurst;
        // The confetti burst must hold 75 to 96 pieces across its three emitters.
        check(burst != null && burst.transform.childCount is >= 75 and <= 96,
            "fifth hit spawns the three source mesh confetti emitters");
        var confetti = burst.GetComponentsInChildren<MeshFilter>();
        check(confetti.Length == burst.transform.childCount &&
              confetti.All(piece => piece.sharedMesh.name == "St_Llama_Confetti_01"),
            "all pieces render the original confetti mesh");
        check(confetti.Select(
                  piece => piece.GetComponent<MeshRenderer>().sharedMaterial)
                      .Distinct().Count() == 3,
            "each source emitter retains a distinct material tint");
        // A repeated fresh open must keep the same burst object.
        ChestReplacement.StateChanged(clone.GetComponent<Luggage>(), true);
        check(view.LlamaBurst == burst, "repeated open does not spawn another burst");
        var positions = confetti.Select(piece => piece.transform.position).ToArray();
        // Eight steps of 0.02 s, 0.16 s in all; at least one piece must move more than 1 cm.
        for (var step = 0; step < 8; step++) burst.Advance(0.02f);
        check(confetti.Where((piece, index) =>
            (piece.transform.position - positions[index]).sqrMagnitude >
                0.0001f).Any(),
            "the original burst velocity moves visible confetti");
        // The burst is lifted 2000 m so its capture frames only the confetti.
        burst.transform.position += Vector3.up * 2000f;
        ChestValidationCapture.Run(burst.gameObject, "native-Llama-confetti",
            null, 6f, 1024);
        // A 10 s step goes past the confetti lifetime, so the burst object must become inactive.
        burst.Advance(10f);
        check(!burst.gameObject.activeSelf,
            "llama mesh confetti releases after the original lifetime");
    }

    /// <summary>
    /// Spills one ground item from the open gold chest toward a short ledge. It checks the arc, the
    /// landing, that the item holds still against a physics reset, the held and ground transitions,
    /// and that a later drop gets ordinary physics.
    /// </summary>
    private static void ValidateSpill(Luggage luggage, List<GameObject> fixtures,
        Action<bool, string> check)
    {
        var origin = luggage.transform.position;
        var cliff = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fixtures.Add(cliff); cliff.name = "Private spill cliff fixture";
        cliff.layer = LayerMask.NameToLayer("Map");
        // The 1 × 0.2 × 1 m ledge has its top 0.02 m below the chest origin and spans z from −0.43
        // to 0.57 m relative to the chest.
        cliff.transform.position = origin + new Vector3(0f, -0.12f, 0.07f);
        cliff.transform.localScale = new(1f, 0.2f, 1f);
        // Takes the first prefab item that is not a backpack and has a Rigidbody.
        var prefab = Resources.FindObjectsOfTypeAll<Item>().First(
            i => !i.gameObject.scene.IsValid() && i is not Backpack &&
                 i.GetComponent<Rigidbody>() != null);
        var clone = UnityEngine.Object.Instantiate(prefab.gameObject,
            origin + new Vector3(0f, 0.3f, 0.2f), Quaternion.identity);
        fixtures.Add(clone);
        var item = clone.GetComponent<Item>();
        var setState = AccessTools.Method(typeof(Item), "SetState");
        // SetState is non-public and is invoked by reflection, with null as its second argument.
        setState.Invoke(item, [ItemState.Ground, null]);
        Physics.SyncTransforms();
        // Interpolation is turned on first, so the check below shows the spill switched it off.
        item.rig.interpolation = RigidbodyInterpolation.Interpolate;
        var initialize = AccessTools.Method(typeof(Spawner), "InitializePhysics");
        // InitializePhysics is a Spawner method invoked with the luggage as the instance. The item
        // must come out kinematic, with no interpolation and a ChestLootSpill.
        initialize.Invoke(luggage, [item]);
        var spill = item.GetComponent<ChestLootSpill>();
        check(spill != null && item.rig.isKinematic &&
              item.rig.interpolation == RigidbodyInterpolation.None,
            "native chest spawn initializes the original ground item as a spill");
        var start = item.rig.position;
        // Halfway through the flight the item must be more than 0.15 m above where it started.
        spill.Step(spill.Duration * 0.5f);
        check(item.rig.position.y > start.y + 0.15f,
            "loot visibly arcs above its launch point");
        // After the full duration the item rests at its landing. The landing must lie between 0.1
        // and 0.58 m forward of the chest.
        spill.Step(spill.Duration);
        var landing = item.rig.position;
        check(landing.z > origin.z + 0.1f && landing.z < origin.z + 0.58f,
            "landing steps back from the cliff to the supported ledge");
        // With physics switched back on and 60 s stepped past the end, the spill must make the
        // item kinematic again and keep it within 1 mm of the landing.
        item.SetKinematic(false);
        spill.Step(spill.Duration + 60f);
        check(item.rig.isKinematic && Vector3.Distance(landing, item.rig.position) < 0.001f,
            "settled loot stays put after a pickup-denial-style physics reset");
        // Moving to Held must release the ground pose and put interpolation back on.
        setState.Invoke(item, [ItemState.Held, null]);
        check(!spill.OwnsGroundPose &&
              item.rig.interpolation == RigidbodyInterpolation.Interpolate,
            "native held transition removes the ground anchor and restores interpolation");
        setState.Invoke(item, [ItemState.Ground, null]);
        check(!item.rig.isKinematic && item.rig.useGravity,
            "later ground transition restores ordinary PEAK physics");
        // A fresh copy of the same prefab, placed on the ground 1 m above the chest, must not get
        // a spill.
        var dropped = UnityEngine.Object.Instantiate(prefab.gameObject,
            origin + Vector3.up, Quaternion.identity);
        fixtures.Add(dropped);
        var normal = dropped.GetComponent<Item>();
        setState.Invoke(normal, [ItemState.Ground, null]);
        check(normal.GetComponent<ChestLootSpill>() == null &&
              !normal.rig.isKinematic && normal.rig.useGravity,
            "new inventory drop never inherits the spill anchor");
        // Deactivating these objects keeps them from colliding with later spills, and Run's
        // finally destroys them through the fixtures list.
        clone.SetActive(false); dropped.SetActive(false); cliff.SetActive(false);
    }

    /// <summary>
    /// Spills an item toward a floor that has a wall standing on it. It checks that a plain
    /// downward ray from inside the wall still reports the floor, and that the spill lands short of
    /// the wall with its colliders clear of it.
    /// </summary>
    private static void ValidateSpillBlockedLanding(Luggage luggage,
        List<GameObject> fixtures, Action<bool, string> check)
    {
        var origin = luggage.transform.position;
        var map = LayerMask.NameToLayer("Map");
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fixtures.Add(floor); floor.layer = map;
        floor.name = "Private spill supported floor";
        // The floor's top is 0.02 m below the chest origin and runs from z −0.45 to 2.05 m. The
        // wall stands from z 1.06 to 1.24 m, from 0.1 m below the origin up to 1.1 m above it.
        floor.transform.position = origin + new Vector3(0f, -0.12f, 0.8f);
        floor.transform.localScale = new(3f, 0.2f, 2.5f);
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fixtures.Add(wall); wall.layer = map;
        wall.name = "Private spill landing obstruction";
        wall.transform.position = origin + new Vector3(0f, 0.5f, 1.15f);
        wall.transform.localScale = new(0.9f, 1.2f, 0.18f);
        var prefab = Resources.FindObjectsOfTypeAll<Item>().First(
            i => !i.gameObject.scene.IsValid() && i is not Backpack &&
                 i.GetComponent<Rigidbody>() != null);
        var clone = UnityEngine.Object.Instantiate(prefab.gameObject,
            origin + new Vector3(0f, 0.3f, 0.2f), Quaternion.identity);
        fixtures.Add(clone);
        var item = clone.GetComponent<Item>();
        AccessTools.Method(typeof(Item), "SetState").Invoke(item,
            [ItemState.Ground, null]);
        Physics.SyncTransforms();
        var wallShape = wall.GetComponent<Collider>();
        // Unity raycasts do not report a collider that contains the ray's origin. A ray starting
        // inside the wall therefore reaches the floor, which is the false landing the spill has to
        // avoid.
        var impossibleShelf = origin + new Vector3(0f, 0.6f, 1.15f);
        check(wallShape.bounds.Contains(impossibleShelf) &&
              Physics.Raycast(impossibleShelf, Vector3.down, out var shelfHit,
                  1f, 1 << map, QueryTriggerInteraction.Ignore) &&
              shelfHit.collider.gameObject == floor,
            "point-only landing ray finds the floor through a wall it starts inside");
        AccessTools.Method(typeof(Spawner), "InitializePhysics")
            .Invoke(luggage, [item]);
        var spill = item.GetComponent<ChestLootSpill>();
        // The chosen landing must lie between 0.4 and 0.96 m forward of the chest, before the
        // wall's near face at 1.06 m.
        check(spill != null && spill.Landing.z < origin.z + 0.96f &&
              spill.Landing.z > origin.z + 0.4f,
            "loot avoids the wall by selecting the next clear supported landing");
        spill.Step(spill.Duration);
        Physics.SyncTransforms();
        var wallBounds = wall.GetComponent<Collider>().bounds;
        // After settling, no enabled non-trigger collider of the item may overlap the wall's
        // bounds.
        check(item.GetComponentsInChildren<Collider>().Where(
                  collider => collider.enabled && !collider.isTrigger)
                  .All(collider => !collider.bounds.Intersects(wallBounds)),
            "the actual settled item clears the adjacent wall");
        clone.SetActive(false); wall.SetActive(false); floor.SetActive(false);
    }

    /// <summary>
    /// Feeds a spill packet straight to ChestLootSpill's receiver. It checks a packet that comes
    /// before the item view, late placement at the landing, a duplicate packet, and a stale packet
    /// for an item already held.
    /// </summary>
    private static void ValidateSpillReplica(Luggage luggage,
        List<GameObject> fixtures, Action<bool, string> check)
    {
        var prefab = Resources.FindObjectsOfTypeAll<Item>().First(i =>
            !i.gameObject.scene.IsValid() && i is not Backpack &&
            i.GetComponent<Rigidbody>() != null);
        var origin = luggage.transform.position + Vector3.up * 0.25f;
        var target = origin + Vector3.right;
        var clone = UnityEngine.Object.Instantiate(prefab.gameObject, origin,
            Quaternion.identity);
        fixtures.Add(clone);
        var item = clone.GetComponent<Item>();
        var photon = clone.GetComponent<Photon.Pun.PhotonView>();
        // The item needs a real allocated view ID for the packet to refer to.
        check(photon != null && Photon.Pun.PhotonNetwork.AllocateViewID(photon),
            "private replica has a registered native view");
        var viewID = photon.ViewID;
        var apply = AccessTools.Method(typeof(ChestLootSpill), "Apply");
        // The packet holds a version tag, the view ID, the launch point and the landing 1 m to the
        // right, a rotation, a float, and a server timestamp 2000 ms in the past.
        object[] packet =
        [
            "PeakFortnite.LootSpill.1",
            viewID,
            origin,
            target,
            Quaternion.identity,
            1f,
            Photon.Pun.PhotonNetwork.ServerTimestamp - 2000
        ];
        bool Receive() => (bool)apply.Invoke(null, [packet]);
        // A pending packet must not consume or discard the spill.
        photon.ViewID = 0;
        // With the view ID set to 0 the item cannot be found, and Apply must return false so the
        // same packet can be tried again.
        check(!Receive(),
            "spill receiver can retry a packet that precedes the item view");
        photon.ViewID = viewID;
        check(Receive(),
            "the receiver applies the settled spill when the item view arrives");
        var spill = item.GetComponent<ChestLootSpill>();
        // The two-second-old timestamp makes this a late arrival. The item must already be
        // kinematic at the landing, within 1 mm, rather than at the launch point.
        check(spill != null && item.rig.isKinematic &&
              Vector3.Distance(item.rig.position, target) < 0.001f,
            "late receiver starts at the authority landing without replaying flight");
        // Applying the same packet again succeeds but must leave exactly one ChestLootSpill on the
        // item.
        check(Receive() && item.GetComponents<ChestLootSpill>().Length == 1,
            "duplicate packet keeps one anchor");
        AccessTools.Method(typeof(Item), "SetState").Invoke(item,
            [ItemState.Held, null]);
        // Once the item is held, a later packet is still accepted but must not take over its
        // ground pose.
        check(Receive() && !spill.OwnsGroundPose,
            "stale spill packet cannot re-anchor a held item");
        photon.ViewID = 0; clone.SetActive(false);
    }

    /// <summary>
    /// Runs real PEAK pickup and drop on spilled loot. A network item is spilled from the chest and
    /// picked up into an empty slot of the local character. It is then dropped 3 m to the right,
    /// and the new world item must use ordinary physics.
    /// </summary>
    private static void ValidateNativePickupDrop(Luggage luggage,
        Action<bool, string> check)
    {
        var character = Character.localCharacter;
        // The first empty slot of the local player receives the pickup, and the check fails if
        // none is free.
        var slot = character.player.itemSlots.FirstOrDefault(s => s.IsEmpty());
        check(slot != null, "native pickup fixture has an empty inventory slot");
        // The template must be a pocketable prefab that is not a backpack, has a Rigidbody and no
        // isSecretlyOtherItemPrefab. It must also be the same object that ItemDatabase returns for
        // its ID.
        var template = Resources.FindObjectsOfTypeAll<Item>().First(i =>
            !i.gameObject.scene.IsValid() && i is not Backpack &&
            i.GetComponent<Rigidbody>() != null &&
            i.isSecretlyOtherItemPrefab == null && i.UIData.canPocket &&
            ItemDatabase.TryGetItem(i.itemID, out var registered) &&
            registered == i);
        var origin = luggage.transform.position + Vector3.up * 0.25f;
        // Instantiated through the network by the template's name, so pickup and drop go through
        // Photon views.
        var clone = Photon.Pun.PhotonNetwork.InstantiateItemRoom(
            template.name, origin, Quaternion.identity, true);
        check(clone != null, "native network item instantiated");
        var item = clone.GetComponent<Item>();
        // The view ID is kept so later checks can tell whether this world object still exists.
        var cloneView = clone.GetComponent<Photon.Pun.PhotonView>().ViewID;
        var drop = origin + Vector3.right * 3f;
        Item redropped = null;
        try
        {
            AccessTools.Method(typeof(Spawner), "InitializePhysics")
                .Invoke(luggage, [item]);
            var spill = item.GetComponent<ChestLootSpill>();
            check(spill != null, "native network loot uses the spill hook");
            spill.Step(spill.Duration);
            // After the spill finishes, the pickup must fill the slot and remove the world item's
            // view.
            item.RequestPickup(character.refs.view);
            check(!slot.IsEmpty() &&
                  Photon.Pun.PhotonView.Find(cloneView) == null,
                "native pickup fills slot and removes original world view");
            // The drop RPC is invoked directly through reflection on the character's items, with
            // the slot ID and the drop point.
            AccessTools.Method(typeof(CharacterItems), "DropItemFromSlotRPC")
                .Invoke(character.refs.items, [slot.itemSlotID, drop]);
            // The dropped item is found among all items, inactive ones included, as a different
            // object with the same item ID lying within 1 cm of the drop point.
            redropped = UnityEngine.Object.FindObjectsByType<Item>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None).FirstOrDefault(i => i != item &&
                i.itemID == template.itemID &&
                Vector3.Distance(i.transform.position, drop) < 0.01f);
            check(slot.IsEmpty() && redropped != null &&
                  redropped.GetComponent<Photon.Pun.PhotonView>().ViewID !=
                      cloneView,
                "native slot drop makes a new world item");
            check(redropped.GetComponent<ChestLootSpill>() == null &&
                  !redropped.rig.isKinematic && redropped.rig.useGravity,
                "native pickup and redrop restores physics");
        }
        finally
        {
            // Removes the original only if its view still exists, and removes the re-dropped item
            // if one was found, both through PhotonNetwork.
            if (Photon.Pun.PhotonView.Find(cloneView) != null)
                Photon.Pun.PhotonNetwork.Destroy(clone);
            if (redropped != null) Photon.Pun.PhotonNetwork.Destroy(redropped.gameObject);
        }
    }
}
