/*
 * Runs an in-game lifecycle test of built walls and floors as a coroutine on the host of a fresh
 * offline Airport scene, and reports the outcome as a text string. Start checks the scene and
 * session, sets the shared static result to PENDING and launches Run through Observe, which turns
 * any thrown failure into a FAIL string. Probe returns that string at any later time. Run places,
 * grows, damages, repairs and destroys real pieces through session requests, and checks each stage
 * with a counting Check helper. It restores the world snapshot taken at its start in a finally
 * block, while the private helpers build detached fixtures or offscreen captures isolated on layer
 * 31.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace PeakFortnite.Runtime {
internal static class LabBuildLifecycle {
/// <summary>
/// Shared outcome: null before any run, PENDING while Run is active, then either the PASS text from
/// Run or a FAIL text from Observe. Nothing here sets it back to null, so a finished result stays
/// readable through Probe.
/// </summary>
private static string _result;
internal static string Start(MonoBehaviour owner, BuildSession session, bool captureMaterials = false) {
    LabAudioSilence.Validate();
    // Refuses to start while a run is pending. It also requires the Airport scene, a ready player,
    // an initialized authoritative session, no existing pieces, and either no room or Photon
    // offline mode. The empty-world rule is what lets Run predict new piece ids from NextId.
    if (_result == "PENDING" || SceneManager.GetActiveScene().name != "Airport" || !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority ||
        session.World.Pieces.Count != 0 || (session.Network.InRoom && !PhotonNetwork.OfflineMode)) {
        throw new InvalidOperationException("A fresh private offline Airport is required");
    }
    // Set before the coroutine starts, so a second Start call made before Run finishes is rejected
    // by the guard above.
    _result = "PENDING";
    // Run's exceptions surface only as MoveNext failures inside Observe, so they never reach the
    // caller of Start, which returns immediately.
    owner.StartCoroutine(Observe(Run(session, captureMaterials)));
    return "STARTED native building lifecycle";
}
internal static string Probe() { return _result ?? "FAIL lifecycle was not started"; }
/// <summary>
/// Drives Run step by step on the owner's coroutine and converts the first exception into a FAIL
/// result instead of letting it stop the coroutine with an error.
/// </summary>
private static IEnumerator Observe(IEnumerator run) {
    try {
        while (true) {
            // C# does not allow yield return inside a try block that has a catch clause, so only
            // the MoveNext call is guarded and the yield happens outside it.
            try {
                if (!run.MoveNext()) break;
            } catch (Exception error) {
                // The loop ends without rethrowing. When an exception unwinds Run, Run's own
                // finally block has already restored the snapshot.
                _result = "FAIL lifecycle: " + error.Message;
                break;
            }
            // Forwards Run's yield instructions (WaitUntil, WaitForSeconds and so on) to Unity
            // unchanged, so timing behaves as if Run were scheduled directly.
            yield return run.Current;
        }
    } finally {
        (run as IDisposable)?.Dispose();
    }
}
/// <summary>
/// Captures an image of one piece by temporarily moving every renderer under root onto layer 31 and
/// rendering only that layer.
/// </summary>
private static void CaptureFormingWall(GameObject root, Vector3 direction, Bounds bounds,
    string label = "wood-wall-gameplay-forming") {
    // Records each renderer's object together with its current layer before anything changes, so
    // the finally block can put every layer back even if the capture throws.
    var original = root.GetComponentsInChildren<Renderer>().Select(renderer =>
        (renderer.gameObject, renderer.gameObject.layer)).ToArray();
    try {
        foreach (var item in original) item.gameObject.layer = 31;
        // The culling mask 1 << 31 selects only layer 31, so other scene geometry is excluded from
        // the image. The remaining numeric arguments are passed through unchanged.
        ChestValidationCapture.Run(root, label, direction, 3f, 960, 1500, 1.8f, 1 << 31, bounds);
    } finally {
        foreach (var item in original) item.gameObject.layer = item.layer;
    }
}
/// <summary>
/// Counts pixels that the completion flash makes brighter. It renders the same piece twice from one
/// private camera, once through the flash's baseline callback and once as it currently appears, and
/// compares the two images pixel by pixel.
/// </summary>
private static int CompareCompletionSurface(MeshRenderer renderer,
    WallCompletionFlash flash, int rotation) {
    var target = renderer.gameObject;
    int original = target.layer;
    var cameraObject = new GameObject("Private completion surface camera");
    try {
        target.layer = 31;
        var camera = cameraObject.AddComponent<Camera>();
        camera.enabled = false;
        var center = renderer.bounds.center;
        // The view offset is rotated with the wall. For rotation 0 it is (0.2, 0.18, -1), with
        // length about 1.036, so the camera sits about 1.55 units along x, 1.39 up and 7.73 back
        // along -z from the renderer's center.
        var view = Quaternion.Euler(0f, rotation * 90f, 0f) *
            new Vector3(0.2f, 0.18f, -1f);
        camera.transform.position = center + view.normalized * 8f;
        camera.transform.LookAt(center);
        camera.aspect = 320f / 240f;
        camera.fieldOfView = 38f;
        camera.farClipPlane = 20f;
        // The piece was moved to layer 31 above, and this mask hides everything else. The camera
        // is disabled, so it draws only when the mask renderer asks it to.
        camera.cullingMask = 1 << 31;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.black;
        camera.allowHDR = false;
        camera.allowMSAA = false;
        // Both renders use 320 by 240 pixels, so the arrays align index by index. Run's checks
        // treat CaptureBaseline as evaluating the callback with the source material temporarily
        // restored.
        var baseline = flash.CaptureBaseline(
            () => LabWallConstructionMask.Render(camera, 320, 240));
        var rendered = LabWallConstructionMask.Render(camera, 320, 240);
        int changed = 0;
        // A pixel counts only when red rises by more than 4 and green by more than 2 over the
        // baseline. A baseline of (100, 100) with a render of (105, 102) does not count, because
        // green rose by only 2.
        for (int index = 0; index < baseline.Length; index++)
            if (rendered[index].r > baseline[index].r + 4 &&
                rendered[index].g > baseline[index].g + 2) changed++;
        return changed;
    } finally {
        target.layer = original;
        // Restoring the layer and destroying the temporary camera happen in finally, so a failed
        // render leaves no stray camera and no hidden piece.
        UnityEngine.Object.Destroy(cameraObject);
    }
}
/// <summary>
/// Picks the closest wall placement near the local player's head. It tries the 3 by 3 grid cells
/// around the head at grid height 0, each with 4 rotations, for 36 candidates. Candidates are
/// filtered by reach and a clear terrain line, then sorted by distance. The first one that passes
/// the optional clearance and accept checks is returned, or null if none does.
/// </summary>
internal static PieceSpec FindWall(BuildSession session, bool checkClear,
    Func<PieceSpec, bool> accept = null) {
    const float size = 5.12f;
    var head = Character.localCharacter.Head;
    var local = head - session.Origin;
    // FloorToInt rounds toward negative infinity, so a local x of 7.0 gives cell 1 (7 / 5.12 =
    // 1.37), while -0.5 gives cell -1 rather than 0.
    int centerX = Mathf.FloorToInt(local.x / size);
    int centerZ = Mathf.FloorToInt(local.z / size);
    int actor = session.Network.LocalActor;
    return (from dx in Enumerable.Range(-1, 3) from dz in Enumerable.Range(-1, 3)
        from rotation in Enumerable.Range(0, 4)
        let cell = new GridCell(centerX + dx, 0, centerZ + dz)
        let corner = session.Origin + PieceVisuals.CellPosition(cell)
        let pivot = corner + new Vector3(size / 2f, 0f, size / 2f)
        let face = pivot + Quaternion.Euler(0f, rotation * 90f, 0f) *
            new Vector3(0f, 1.2f, -size / 2f)
        let distance = Vector3.Distance(head, face)
        where distance > 1.2f && distance < Mathf.Clamp(PickaxeTool.Reach, 2f, 12f) - 0.2f &&
            !Physics.Linecast(head, face, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore)
        orderby distance
        select new PieceSpec(cell, PieceKind.Wall, rotation, BuildMaterial.Wood, -1, true))
        .FirstOrDefault(candidate => (!checkClear || (session.TerrainGrounded(candidate) &&
            session.PlacementClear(candidate, actor, 0))) &&
            (accept == null || accept(candidate)));
}
/// <summary>
/// Test body. Each Check failure throws, Observe records the message, and the finally at the end
/// always restores the starting world.
/// </summary>
private static IEnumerator Run(BuildSession session, bool captureMaterials) {
    int checks = 0;
    // Counts every assertion for the final PASS line and appends the session notice to failures,
    // so any host-side rejection reason appears in the reported message.
    void Check(bool condition, string failure) {
        checks++;
        if (!condition) throw new InvalidOperationException(failure + "; " + session.Notice);
    }
    bool Request(string op, int id) {
        return session.Request(new BuildCommand { Op = op, PieceId = id });
    }
    // A piece counts as present only once the session holds a live visual for it. A destroyed
    // GameObject compares equal to null in Unity, so this also turns false after the visual is
    // destroyed.
    bool Materialized(int id) {
        return session.Visuals.TryGetValue(id, out var visual) && visual != null;
    }
    var world = session.World;
    // Snapshot taken before any change. It supplies the first piece id and is reapplied in the
    // finally block.
    var initial = world.Snapshot();
    int actor = session.Network.LocalActor;
    checks = 0;
    var results = new List<string>();

    var spec = FindWall(session, true);
    Check(spec != null, "Could not find a clear, grounded wall in pickaxe reach");
    try {
    // The world is required to be empty at Start, so the next id in the snapshot is expected to be
    // the id the host assigns to this first wall.
    int wallId = initial.NextId;
    // Runs the standalone pose-reuse fixture before any real placement, so its failure aborts the
    // test before the world changes.
    CheckConstructionPoseReuse(Check);
    Check(session.Request(new BuildCommand { Op = "place", Spec = spec }),
        "Host did not queue wall placement");
    // Each WaitUntil has a timeout with an empty callback. A timeout simply resumes the coroutine,
    // and the Check that follows reports the failure.
    yield return new WaitUntil(() => Materialized(wallId), TimeSpan.FromSeconds(2), () => { });

    Check(Materialized(wallId) && world.Pieces.TryGetValue(wallId, out _),
        "Host did not place the wall");
    var wall = world.Pieces[wallId];
    var root = session.Visuals[wallId];
    var visual = root.GetComponent<SourceSectionVisuals>();
    var filter = root.GetComponent<MeshFilter>();
    var renderer = root.GetComponent<MeshRenderer>();
    var wallCollider = root.GetComponent<MeshCollider>();
    // Wood wall health is expected to be 90 plus 60 times construction progress, so at progress
    // 0.5 it should read 120 and at completion 150.
    Check(visual != null && wallCollider != null && wallCollider.enabled && wall.IsConstructing &&
        Mathf.Approximately(wall.Health, 90f + 60f * wall.ConstructionProgress) &&
        wall.ConstructionDuration == 4f, "Wood wall did not start at the authored health fraction and build duration with a live collider");

    var formingMesh = wallCollider.sharedMesh;
    var beginFilterMesh = filter.sharedMesh;
    var block = new MaterialPropertyBlock();
    renderer.GetPropertyBlock(block);
    // Read from the renderer's property block rather than the material, because the build phase is
    // set per renderer.
    float beginPhase = block.GetFloat("_BuildPhase");
    Check(visual.UsesWallForming && visual.HasConstructionGhost &&
        beginFilterMesh != formingMesh &&
        renderer.sharedMaterial.shader.name == "PeakFortnite/Construction/WoodWall" &&
        beginPhase >= 5f && beginPhase < 9f,
        "Accepted wood wall did not start the source forming shader over its blueprint infill");
    yield return new WaitUntil(() => visual.ConstructionProgress >= 0.35f,
        TimeSpan.FromSeconds(2), () => { });
    renderer.GetPropertyBlock(block);
    // During forming, the collider and filter must keep the very same mesh objects seen at the
    // start while only the shader phase advances.
    Check(visual.UsesWallForming && wallCollider.enabled && ReferenceEquals(wallCollider.sharedMesh, formingMesh) &&
        ReferenceEquals(filter.sharedMesh, beginFilterMesh) && block.GetFloat("_BuildPhase") > 9f,
        "Source wall phase did not advance on the same render mesh and native collision");
    // A Null graphics device (for example batch mode without rendering) cannot produce images, so
    // captures are skipped and the test continues.
    if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
        var captureDirection = Quaternion.Euler(0f, spec.Rotation * 90f, 0f) *
            new Vector3(0.2f, 0.18f, -1f);
        var bounds = wallCollider.bounds;
        bounds.Expand(new Vector3(1.5f, 1.5f, 1.5f));
        CaptureFormingWall(root, captureDirection, bounds);
    }
    // Wood build duration is 4 seconds, so a 5-second limit leaves one second of slack before the
    // completion checks.
    yield return new WaitUntil(() => !wall.IsConstructing, TimeSpan.FromSeconds(5), () => { });
    Check(!wall.IsConstructing && wall.Health == 150f && filter.sharedMesh.name == visual.ModelName &&
        !visual.HasConstructionGhost && !visual.UsesWallForming &&
        renderer.sharedMaterial.shader.name != "PeakFortnite/Construction/WoodWall" &&
        FortniteConstructionAudio.LoopSource(wallId) == null,
        "Wall completion did not release its construction presentation and reach full health");
    var restMesh = filter.sharedMesh;
    var completion = visual.CompletionEffect;
    // Completion must have just started, less than 0.2 s ago, with a burst of 20 and a fall of 50
    // sprites all still active.
    Check(completion != null && completion.Age < 0.2f && completion.BurstSpawnCount == 20 &&
        completion.FallSpawnCount == 50 && completion.ActiveBurst == 20 &&
        completion.ActiveFall == 50, "Fresh nearby wall did not start the two original completion sprite batches");
    var firstFlash = visual.CompletionFlash;
    var originalMaterial = renderer.sharedMaterial;
    // CaptureBaseline returns the material seen during the callback. The check expects it to
    // differ from the live material and the live material to be unchanged afterwards, so the flash
    // material is restored after the callback.
    var sourceMaterial = firstFlash?.CaptureBaseline(() => renderer.sharedMaterial);
    Check(firstFlash != null && !ReferenceEquals(originalMaterial, sourceMaterial) &&
        ReferenceEquals(renderer.sharedMaterial, originalMaterial) &&
        sourceMaterial != null && sourceMaterial.name == "Wood_lvl1_Static" &&
        originalMaterial.IsKeywordEnabled("_EMISSION") &&
        ReferenceEquals(originalMaterial.GetTexture("_BaseMap"), sourceMaterial.GetTexture("_BaseMap")) &&
        ReferenceEquals(originalMaterial.GetTexture("_BumpMap"), sourceMaterial.GetTexture("_BumpMap")),
        "Fresh wood wall did not enable the completion flash on its original textured surface");
    // Calling SetConstruction(1) again on a finished wall must reuse the existing effect and flash
    // rather than spawn a second WallCompletion.
    visual.SetConstruction(1f);
    Check(ReferenceEquals(visual.CompletionEffect, completion) &&
        root.GetComponentsInChildren<WallCompletion>().Length == 1,
        "Repeated completion replayed the wall's sprite effect");
    Check(ReferenceEquals(visual.CompletionFlash, firstFlash) &&
        ReferenceEquals(renderer.sharedMaterial, originalMaterial),
        "Repeated completion restarted the wall flash");

    if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
        var captureDirection = Quaternion.Euler(0f, spec.Rotation * 90f, 0f) *
            new Vector3(0.2f, 0.18f, -1f);
        var bounds = wallCollider.bounds;
        bounds.Expand(new Vector3(2f, 3f, 2f));
        CaptureFormingWall(root, captureDirection, bounds,
            "wood-wall-gameplay-completion");
    }
    // The burst is expected to end within 0.7 s while the falling sprites keep running. A
    // destroyed completion reads as null and fails the Check below.
    yield return new WaitUntil(() => completion == null || completion.ActiveBurst == 0,
        TimeSpan.FromSeconds(0.7f), () => { });
    Check(completion != null && completion.ActiveBurst == 0 && completion.ActiveFall > 0,
        "The brief wall burst did not retire independently of the falling glitter");
    Check(ReferenceEquals(visual.CompletionFlash, firstFlash), "The flash expired before the damage test could interrupt it");
    // One damage request removes 75 HP from the 150-HP wall, and the flash must be cancelled and
    // the source material put back at once.
    Check(Request("damage", wallId), "Damage request was not queued");
    yield return new WaitUntil(() => wall.Health < 150f, TimeSpan.FromSeconds(2), () => { });
    Check(wall.Health == 75f && !ReferenceEquals(filter.sharedMesh, restMesh) && wallCollider.enabled,
        "First pickaxe hit did not remove 75 HP and start the original section break visual");
    Check(visual.CompletionFlash == null &&
        ReferenceEquals(renderer.sharedMaterial, sourceMaterial),
        "Damage did not clear the flash and restore the original material");

    // Wood is recorded before the repair so the charge can be measured. The short real-time wait
    // lets the preceding damage settle before the repair request.
    int repairStart = world.EnsurePlayer(actor).Wood;
    yield return new WaitForSecondsRealtime(0.12f);
    Check(Request("repair", wallId), "Repair request was not queued");
    yield return new WaitUntil(() => wall.IsRepairing, TimeSpan.FromSeconds(2), () => { });
    Check(wall.IsRepairing && wall.Health < 150f &&
        Math.Abs(wall.RepairDuration - 2d) < 1e-3, "Wood wall did not start a timed repair from its source profile");
    var repairSounds = FortniteCuePlayer.RepairStartSources();
    Check(repairSounds.Length == 1 && repairSounds[0].clip.name == "Fort_Build_RepairStart_mix" &&
        repairSounds[0].clip.channels == 2 && !repairSounds[0].loop &&
        repairSounds[0].spatialBlend == 1f &&
        Vector3.Distance(repairSounds[0].transform.position, wallCollider.bounds.center) < 0.02f &&
        Mathf.Abs(12f * Mathf.Log(repairSounds[0].pitch, 2f)) <= 0.051f &&
        repairSounds[0].outputAudioMixerGroup == SFX_Player.instance.defaultMixerGroup,
        "Authority repair did not play the spatial stereo repair cue in the native SFX mixer");
    yield return new WaitUntil(() => !wall.IsRepairing, TimeSpan.FromSeconds(wall.RepairDuration + 1), () => { });
    // Healing the 75-HP deficit on wood must cost exactly 3 wood in total, taken as one charge.
    Check(wall.Health == 150f && repairStart - world.EnsurePlayer(actor).Wood == 3 && wallCollider.enabled,
        "Timed repair did not restore health with exactly one resource charge");
    yield return new WaitUntil(() => ReferenceEquals(filter.sharedMesh, restMesh), TimeSpan.FromSeconds(2), () => { });
    Check(ReferenceEquals(filter.sharedMesh, restMesh) && !visual.IsAnimating,
        "Completed repair left the source wall on an unfinished private mesh");
    yield return new WaitUntil(() => completion == null, TimeSpan.FromSeconds(2), () => { });
    Check(completion == null && visual.CompletionEffect == null &&
        root.GetComponentsInChildren<WallCompletion>().Length == 0,
        "Wall completion sprites did not clear or were replayed by repair");
    // The original flash-enabled material must now read as null, meaning it was destroyed when the
    // flash ended instead of being left in memory.
    Check(visual.CompletionFlash == null &&
        ReferenceEquals(renderer.sharedMaterial, sourceMaterial) &&
        originalMaterial == null,
        "Wall completion flash leaked its material or replayed on repair");

    const int floorY = 1;
    // A floor at grid level 1 above the wall's cell, which the wall is expected to support.
    var floorSpec = new PieceSpec(new GridCell(spec.Cell.X, floorY, spec.Cell.Z), PieceKind.Floor, 0, BuildMaterial.Wood, -1, false);
    // Assumes the host assigns ids sequentially, so the floor follows the wall directly.
    int floorId = wallId + 1;
    Check(session.Request(new BuildCommand { Op = "place", Spec = floorSpec }), "Upper floor placement was not queued");
    yield return new WaitUntil(() => Materialized(floorId), TimeSpan.FromSeconds(2), () => { });
    Check(Materialized(floorId) && world.Pieces.TryGetValue(floorId, out var floor),
        "Upper floor did not attach to the wall");
    var floorRoot = session.Visuals[floorId];
    var floorCollider = floorRoot.GetComponent<MeshCollider>();
    var floorVisual = floorRoot.GetComponent<SourceSectionVisuals>();
    Check(floorCollider != null && floorCollider.enabled && floorVisual != null,
        "Upper floor has no source hull or lifecycle visual");

    // Two 75-HP hits destroy the repaired 150-HP wall. The first must leave it standing at half
    // health.
    Check(Request("damage", wallId), "First demolition hit was not queued");
    yield return new WaitUntil(() => wall.Health == 75f, TimeSpan.FromSeconds(2), () => { });
    Check(wall.Health == 75f && world.Pieces.ContainsKey(wallId),
        "First demolition hit did not leave half health");
    yield return new WaitForSeconds(0.45f);
    Check(Request("damage", wallId), "Second demolition hit was not queued");
    yield return new WaitUntil(() => !world.Pieces.ContainsKey(wallId), TimeSpan.FromSeconds(2), () => { });
    // Collision must switch off the moment the piece leaves the world, even though the destroy
    // animation is still playing.
    Check(!world.Pieces.ContainsKey(wallId) && visual.Destroying && !wallCollider.enabled,
        "Destroyed support did not release collision before its animation finished");
    // The supported floor stays in the world with its collider enabled while its collapse is
    // queued, and is removed later.
    Check(world.Pieces.TryGetValue(floorId, out var pendingFloor) && pendingFloor.IsCollapsePending &&
        floorCollider.enabled, "Upper floor did not keep its collider during the queued collapse delay");
    yield return new WaitUntil(() => !world.Pieces.ContainsKey(floorId), TimeSpan.FromSeconds(2), () => { });
    Check(!world.Pieces.ContainsKey(floorId) && floorVisual.Destroying && !floorCollider.enabled &&
        FortniteConstructionAudio.LoopSource(floorId) == null,
        "Collapsed floor retained its collider or construction loop");
    // Destroyed roots compare equal to null in Unity, so this waits for both destroy animations to
    // finish and release their objects.
    yield return new WaitUntil(() => root == null && floorRoot == null, TimeSpan.FromSeconds(5), () => { });
    Check(root == null && floorRoot == null, "Destruction visuals were not released");

    // Repeats the wall lifecycle for brick and metal, using each material's lifecycle profile for
    // its durations, health and timing.
    var wallMaterials = new[] { BuildMaterial.Brick, BuildMaterial.Metal };
    for (int index = 0; index < wallMaterials.Length; index++) {
        var material = wallMaterials[index];
        var materialSpec = spec.Copy();
        materialSpec.Material = material;
        Check(SourceLifecycleProfiles.TryGet(materialSpec, out var profile),
            "Original lifecycle profile missing for " + material.ToString());
        // NextId is read fresh each pass because the earlier pieces consumed ids.
        int materialId = world.Snapshot().NextId;
        Check(session.Request(new BuildCommand { Op = "place", Spec = materialSpec }),
            "Material placement was not queued: " + material.ToString());
        yield return new WaitUntil(() => Materialized(materialId), TimeSpan.FromSeconds(2), () => { });
        Check(Materialized(materialId) && world.Pieces.ContainsKey(materialId),
            "Material structure did not commit: " + material.ToString());
        var materialPiece = world.Pieces[materialId];
        var materialRoot = session.Visuals[materialId];
        var materialCollider = materialRoot.GetComponent<MeshCollider>();
        var materialSections = materialRoot.GetComponent<SourceSectionVisuals>();
        Check(materialCollider != null && materialCollider.enabled && materialSections != null &&
            materialPiece.IsConstructing &&
            materialPiece.ConstructionDuration == profile.BuildTime,
            "Source material construction/collision did not start: " +
                material.ToString());
        var materialRenderer = materialRoot.GetComponent<MeshRenderer>();
        var materialFilter = materialRoot.GetComponent<MeshFilter>();
        var materialMesh = materialCollider.sharedMesh;
        // Brick and metal differ in expected section count, diffuse texture, material name and the
        // _BrickMotion flag, which is 1 for brick and 0 for metal.
        bool exactWall = material == BuildMaterial.Brick;
        int expectedSections = exactWall ? 120 : 29;
        string expectedTexture = exactWall ? "BrickT1_D.png" : "T_Metal_L1.png";
        string expectedMaterial = exactWall ? "Brick_lvl1_Static_INST" : "Metal_lvl1_Static_INST";
        var materialRestMesh = materialFilter.sharedMesh;
        materialRenderer.GetPropertyBlock(block);
        float materialBeginPhase = block.GetFloat("_BuildPhase");
        Check(materialSections.UsesWallForming && materialSections.HasConstructionGhost &&
            materialSections.SectionCount == expectedSections &&
            materialRenderer.sharedMaterial.shader.name == "PeakFortnite/Construction/WoodWall" &&
            materialBeginPhase >= profile.FrameSections && materialBeginPhase < profile.FrameSections + 2 &&
            materialRenderer.sharedMaterial.GetTexture("_BaseMap")?.name == expectedTexture &&
            !ReferenceEquals(materialRestMesh, materialMesh) &&
            block.GetFloat("_BrickMotion") == (exactWall ? 1f : 0f),
            "Accepted wall did not use its source forming geometry, motion inputs and diffuse: " +
                material.ToString());
        // The timeout scales with build time. A 10-second BuildTime waits up to 4.5 s for a
        // quarter of the progress.
        yield return new WaitUntil(() => materialSections.ConstructionProgress >= 0.25f,
            TimeSpan.FromSeconds(profile.BuildTime * 0.25f + 2f), () => { });
        materialRenderer.GetPropertyBlock(block);
        Check(materialSections.UsesWallForming && ReferenceEquals(materialFilter.sharedMesh, materialRestMesh) && materialCollider.enabled &&
            ReferenceEquals(materialCollider.sharedMesh, materialMesh) && block.GetFloat("_BuildPhase") > materialBeginPhase,
            "Wall forming did not advance with stable render and collision meshes: " +
                material.ToString());
        if (captureMaterials && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
            var captureDirection = Quaternion.Euler(0f, materialSpec.Rotation * 90f, 0f) *
                new Vector3(0.2f, 0.18f, -1f);
            var bounds = materialCollider.bounds;
            bounds.Expand(new Vector3(1.5f, 1.5f, 1.5f));
            CaptureFormingWall(materialRoot, captureDirection, bounds,
                exactWall ? "brick-wall-gameplay-forming" : "metal-wall-gameplay-forming");
        }
        yield return new WaitUntil(() => !materialPiece.IsConstructing,
            TimeSpan.FromSeconds(profile.BuildTime + 2f), () => { });
        Check(!materialPiece.IsConstructing && materialPiece.Health == profile.MaxHealth &&
            !materialSections.HasConstructionGhost && FortniteConstructionAudio.LoopSource(materialId) == null,
            "Source material completion retained a ghost/loop or wrong health: " +
                material.ToString());
        var materialFlash = materialSections.CompletionFlash;
        var materialOriginal = materialRenderer.sharedMaterial;
        // A flash Age below zero means the flash is scheduled but has not yet begun, so the source
        // material is still on the renderer.
        Check(!materialSections.UsesWallForming && materialFilter.sharedMesh.name == materialSections.ModelName &&
            materialCollider.enabled && ReferenceEquals(materialCollider.sharedMesh, materialMesh) &&
            materialFlash != null && materialFlash.Age < 0f && materialOriginal != null &&
            materialOriginal.name == expectedMaterial,
            "Wall completion did not restore its source surface and leave the flash pending: " +
                material.ToString());
        var materialCompletion = materialSections.CompletionEffect;
        Check(materialCompletion != null && materialCompletion.Age < 0.2f &&
            !(materialCompletion.FallSpawnCount < 10),
            "Wall did not play its authored ConstructedEffect: " + material.ToString());
        // The flash delay is derived from the two ages. A completion Age of 0.05 and a flash Age
        // of -0.2 give flashSince 0.25, which must equal the profile's PlaceDuration within 0.002.
        float completionSince = Time.time - materialCompletion.Age;
        float expectedFlashDelay = profile.PlaceDuration;
        float flashSince = materialCompletion.Age - materialFlash.Age;
        Check(Mathf.Abs(flashSince - expectedFlashDelay) < 0.002f,
            "Wall flash was not scheduled one source placement interval after completion: " +
                material.ToString());
        materialSections.SetConstruction(1f);
        Check(ReferenceEquals(materialSections.CompletionEffect, materialCompletion) &&
            materialRoot.GetComponentsInChildren<WallCompletion>().Length == 1,
            "Wall completion replayed its particles: " + material.ToString());
        Check(ReferenceEquals(materialSections.CompletionFlash, materialFlash),
            "Repeated completion restarted the flash: " + material.ToString());
        // The flash becomes visible when the renderer's material is swapped away from the
        // original, so this waits for that reference to change.
        yield return new WaitUntil(() => !ReferenceEquals(materialRenderer.sharedMaterial, materialOriginal),
            TimeSpan.FromSeconds(1.1f), () => { });
        var flashMaterial = materialRenderer.sharedMaterial;
        // Elapsed time since completion at the first frame with the swapped material. It must not
        // come before the scheduled delay (flashSince), allowing 0.002 s.
        float activationSince = Time.time - completionSince;
        Check(ReferenceEquals(materialSections.CompletionFlash, materialFlash) &&
            materialFlash.Age >= 0f &&
            activationSince >= flashSince - 0.002f && flashMaterial != null &&
            !ReferenceEquals(flashMaterial, materialOriginal) &&
            flashMaterial.IsKeywordEnabled("_EMISSION") &&
            ReferenceEquals(flashMaterial.GetTexture("_BaseMap"), materialOriginal.GetTexture("_BaseMap")) &&
            ReferenceEquals(flashMaterial.GetTexture("_BumpMap"), materialOriginal.GetTexture("_BumpMap")),
            "Wall flash activated early or lost its source textures: " + material.ToString());
        results.Add(string.Format("{0} flash scheduled {1:F3} s after completion; first active frame {2:F3} s.",
            material, flashSince, activationSince));
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
            yield return new WaitUntil(() => materialFlash.Age >= 0.3f,
                TimeSpan.FromSeconds(0.7f), () => { });
            Check(ReferenceEquals(materialSections.CompletionFlash, materialFlash),
                "The wall flash expired before capture: " + material.ToString());
            float captureAge = materialFlash.Age;
            int changedPixels = CompareCompletionSurface(materialRenderer, materialFlash,
                materialSpec.Rotation);
            // At least 100 brighter pixels prove the flash is visible. The renderer must still
            // hold the flash material after the two comparison renders.
            Check(changedPixels >= 100 && ReferenceEquals(materialRenderer.sharedMaterial, flashMaterial),
                "The same-frame completion flash was not visible or failed to restore the flash renderer: " + material.ToString());
            results.Add(string.Format("{0} completion flash: {1:N0} brighter pixels at {2:F3} s versus the same-frame source material.",
                material, changedPixels, captureAge));
        }
        // Only metal waits for its flash to run out here. Brick's flash is left running and is
        // then cleared by the damage step.
        if (!exactWall)
            yield return new WaitUntil(() => materialSections.CompletionFlash == null,
                TimeSpan.FromSeconds(1.5f), () => { });
        if (!exactWall)
            Check(materialFlash.Age >= 1f && ReferenceEquals(materialSections.CompletionFlash,
                null) && ReferenceEquals(materialRenderer.sharedMaterial, materialOriginal),
                "The metal flash did not expire in normal time and restore the original surface");

        Check(Request("damage", materialId), "Material damage request was not queued: " +
            material.ToString());
        yield return new WaitUntil(() => materialPiece.Health < profile.MaxHealth,
            TimeSpan.FromSeconds(2), () => { });
        // Each damage request is expected to remove exactly 75 HP whatever the material's maximum
        // health.
        Check(materialPiece.Health == profile.MaxHealth - 75f && materialCollider.enabled,
            "Material damage did not commit with collision: " + material.ToString());
        Check(materialSections.CompletionFlash == null &&
            ReferenceEquals(materialRenderer.sharedMaterial, materialOriginal), "Damage left the wall flash active: " + material.ToString());
        int materialRepairStart = world.EnsurePlayer(actor).Get(material);
        yield return new WaitForSecondsRealtime(0.12f);
        Check(Request("repair", materialId), "Material repair request was not queued: " +
            material.ToString());
        yield return new WaitUntil(() => materialPiece.IsRepairing,
            TimeSpan.FromSeconds(2), () => { });
        // The expected repair time is proportional to the missing fraction. With a hypothetical
        // RepairTime of 10 and MaxHealth of 500, repairing 75 HP should take 1.5 s.
        Check(materialPiece.IsRepairing && materialPiece.Health < profile.MaxHealth &&
            Math.Abs(materialPiece.RepairDuration - profile.RepairTime * 75d /
            profile.MaxHealth) < 1e-3, "Material repair did not start at its source repair rate: " +
            material.ToString());
        yield return new WaitUntil(() => !materialPiece.IsRepairing,
            TimeSpan.FromSeconds(materialPiece.RepairDuration + 1), () => { });
        // Brick and metal repairs must take exactly one unit of the matching resource.
        Check(materialPiece.Health == profile.MaxHealth &&
            materialRepairStart - world.EnsurePlayer(actor).Get(material) == 1 &&
            materialCollider.enabled, "Timed repair did not heal and charge once: " +
            material.ToString());
        // The flash material must read as null, meaning it was destroyed rather than kept in
        // memory.
        Check(materialSections.CompletionFlash == null && ReferenceEquals(materialRenderer.sharedMaterial,
            materialOriginal) && flashMaterial == null, "Repair replayed or leaked the wall flash: " + material.ToString());
        // The brick before-and-during-breakup capture runs only when captures are requested and a
        // real graphics device exists.
        bool exactBrickFinal = exactWall && captureMaterials &&
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        Vector3 brickView = Quaternion.Euler(0f, materialSpec.Rotation * 90f, 0f) *
            new Vector3(0.2f, 0.18f, -1f);
        var brickBounds = materialCollider.bounds;
        if (exactBrickFinal) {
            yield return new WaitUntil(() => !materialSections.IsAnimating,
                TimeSpan.FromSeconds(2), () => { });
            Check(!materialSections.IsAnimating, "Brick capture needs a settled wall before breakup.");
            brickBounds.Expand(new Vector3(2f, 2f, 2f));
            CaptureFormingWall(materialRoot, brickView, brickBounds, "brick-wall-before-break");
        }
        // Removes the piece straight from the world model rather than by a request, then Reconcile
        // updates the visuals to match the world.
        Check(world.TryRemove(actor, materialId, out _), "Material fixture removal failed: " +
            material.ToString());
        session.Reconcile();
        if (exactBrickFinal) {
            Check(materialSections.Destroying && !materialCollider.enabled,
                "Brick capture needs the native breakup and retired collision.");
            float breakStarted = Time.time;
            // Waits 0.22 s of game time into the breakup before the second capture. This wait has
            // no timeout.
            yield return new WaitUntil(() => Time.time - breakStarted >= 0.22f);
            CaptureFormingWall(materialRoot, brickView, brickBounds, "brick-wall-breaking");
            results.Add(string.Format("Brick wall breakup at {0:F3} s: {1}",
                Time.time - breakStarted, ChestValidationCapture.CapturePath("brick-wall-breaking")));
        }
        yield return new WaitUntil(() => materialRoot == null, TimeSpan.FromSeconds(5), () => { });
        Check(materialRoot == null && FortniteConstructionAudio.LoopSource(materialId) == null,
            "Material removal leaked a visual/voice: " + material.ToString());

        // Also runs the detached fixture that checks damage cancels a pending flash, using this
        // material's spec and profile.
        Check(CancelsPendingFlash(materialSpec, profile),
            "Damage before flash onset did not cancel it permanently: " + material.ToString());
    }

    // Copy of the first wall spec with EditMask 63, expected to produce the 20-section half-wall
    // model.
    var halfSpec = spec.Copy();
    halfSpec.EditMask = 63;
    int halfId = world.Snapshot().NextId;
    Check(session.Request(new BuildCommand { Op = "place", Spec = halfSpec }), "Half-wall placement was not queued");
    yield return new WaitUntil(() => Materialized(halfId), TimeSpan.FromSeconds(2), () => { });

    Check(Materialized(halfId) && world.Pieces.ContainsKey(halfId), "Authority did not place the half-wall");
    var half = world.Pieces[halfId];
    var halfRoot = session.Visuals[halfId];
    var halfSections = halfRoot.GetComponent<SourceSectionVisuals>();
    var halfCollider = halfRoot.GetComponent<MeshCollider>();
    Check(half.IsConstructing && halfSections.ModelName == "PBW_W1_HalfWallS" &&
        halfSections.UsesWallForming && halfSections.SectionCount == 20 &&
        halfCollider.enabled, "Half-wall forming lacks its source sections or collision");
    yield return new WaitUntil(() => !half.IsConstructing, TimeSpan.FromSeconds(5), () => { });
    var halfCompletion = halfSections.CompletionEffect;
    // The half-wall completion burst and fall counts are expected to be 10 and 25, half of the
    // full wall's 20 and 50.
    Check(halfCompletion != null && halfCompletion.ActiveBurst == 10 &&
        halfCompletion.ActiveFall == 25 && !halfSections.UsesWallForming &&
        halfCollider.enabled, "Half-wall lacks its authored nearby completion burst and fall counts");
    Check(world.TryRemove(actor, halfId, out _), "Wood half-wall fixture removal failed");
    session.Reconcile();
    var metalHalfSpec = halfSpec.Copy();
    metalHalfSpec.Material = BuildMaterial.Metal;
    int metalHalfId = world.Snapshot().NextId;
    Check(session.Request(new BuildCommand { Op = "place", Spec = metalHalfSpec }),
        "Metal half-wall placement was not queued");
    yield return new WaitUntil(() => Materialized(metalHalfId), TimeSpan.FromSeconds(2), () => { });
    Check(Materialized(metalHalfId) && world.Pieces.TryGetValue(metalHalfId, out _),
        "Authority did not place the metal half-wall");
    var metalHalf = world.Pieces[metalHalfId];
    Check(metalHalf.IsConstructing && metalHalf.MaxHealth == 370f,
        "Metal half-wall has its source lifecycle");
    yield return new WaitUntil(() => !metalHalf.IsConstructing,
        TimeSpan.FromSeconds(metalHalf.ConstructionDuration + 2), () => { });
    // At full health both the quote and the tuple offer must be zero, so no repair cost is shown.
    Check(!metalHalf.IsConstructing && metalHalf.Health == 370f &&
        world.RepairQuote(actor, metalHalfId) == 0 &&
        world.RepairOffer(actor, metalHalfId) is (0, 0),
        "Undamaged metal half-wall completes exactly full with no repair quote");
    int metalHalfRepairStart = world.EnsurePlayer(actor).Metal;
    Check(Request("repair", metalHalfId), "Full-health repair request was not queued");
    // No change is expected, so a short real-time wait stands in for a WaitUntil before confirming
    // that no metal was spent.
    yield return new WaitForSecondsRealtime(0.12f);
    Check(metalHalf.Health == 370f && !metalHalf.IsRepairing &&
        world.EnsurePlayer(actor).Metal == metalHalfRepairStart,
        "A full-health repair request cannot charge metal");
    // Direct 1-HP world damage bypasses the request path. The quote and offer must round up to the
    // minimum of one metal rather than zero.
    Check(world.TryDamage(actor, metalHalfId, 1f, out _) && metalHalf.Health == 369f &&
        world.RepairQuote(actor, metalHalfId) == 1 &&
        world.RepairOffer(actor, metalHalfId) is (1, 1),
        "Real one-HP damage retains the existing minimum quote and spend");
    Check(Request("repair", metalHalfId), "One-HP repair request was not queued");
    yield return new WaitUntil(() => metalHalf.Health == 370f, TimeSpan.FromSeconds(2), () => { });
    Check(metalHalf.Health == 370f && !metalHalf.IsRepairing &&
        world.EnsurePlayer(actor).Metal == metalHalfRepairStart - 1,
        "The authority heals the real one-HP deficit and charges exactly one metal");

    // Reached only when every Check passed, because any failure throws out of Run before this
    // line.
    _result = string.Format("PASS native building lifecycle: {0} checks; original wood/brick/metal build durations and health, all three wall forming shader phases and live source collision, same-frame construction pose reuse, completion surface flash and sparkle, ghost and loop cleanup, authority damage and timed repair with one charge, support break and delayed floor collapse, and a completed 370-HP half-wall with zero false repair cost and a real one-metal minimum.", checks);
    if (results.Count != 0)
        _result += "\n" + string.Join("\n", results);
    } finally {
        // Always reapplies the starting snapshot, but with the world's current clock rather than
        // the saved one. Reconcile runs only if the snapshot was accepted.
        var snapshot = initial;
        string ignored;
        snapshot.Now = world.Now;
        if (world.ApplySnapshot(snapshot, out ignored)) session.Reconcile();
    }
}
/// <summary>
/// Exercises SourceSectionVisuals on a detached wood floor fixture. Its private Update is invoked
/// directly through reflection, and its construction start time is rewound to simulate elapsed time
/// within one frame.
/// </summary>
private static void CheckConstructionPoseReuse(Action<bool, string> check) {
    var spec = new PieceSpec(new GridCell(0, 0, 0), PieceKind.Floor, 0, BuildMaterial.Wood, -1, false);
    SourceBuildDefinition definition;
    SourceLifecycleProfile profile;
    if (!SourceBuildingAssets.TryResolve(spec, out definition) || !SourceLifecycleProfiles.TryGet(spec, out profile)) {
        throw new InvalidOperationException("Wood floor construction pose fixture has no source definition or lifecycle profile");
    }
    // The fixture uses a fixed id and is placed 2400 units up, away from the test area. It is
    // destroyed in finally whatever the outcome.
    var fixture = PieceVisuals.Create(new BuildPiece { Id = 960004, Spec = spec, Health = profile.MaxHealth, MaxHealth = profile.MaxHealth },
        Vector3.up * 2400f, false, true);
    try {
        var filter = fixture.GetComponent<MeshFilter>();
        var sourceMesh = filter.sharedMesh;
        var visual = SourceSectionVisuals.Attach(fixture, spec, definition, 1f) ??
            throw new InvalidOperationException("Wood floor construction pose fixture has no section visual");
        // Update is private, so it is invoked through reflection. The _constructionStarted field
        // is overwritten to move construction progress without waiting.
        var update = AccessTools.Method(typeof(SourceSectionVisuals), "Update");
        var started = AccessTools.Field(typeof(SourceSectionVisuals), "_constructionStarted");
        visual.BeginConstruction(4f, 1f, false, false);
        float progress = visual.ConstructionProgress;
        var formingMesh = filter.sharedMesh;
        check(formingMesh != null && formingMesh != sourceMesh && progress > 0f && progress < 1f,
            "Wood floor construction pose fixture has no forming mesh");
        // A sentinel bounds value is written into the forming mesh. If Update rewrites the mesh,
        // the bounds change, which shows whether a pose was written.
        var marker = new Bounds(Vector3.one * 100f, Vector3.one);
        formingMesh.bounds = marker;
        update.Invoke(visual, null);
        check(formingMesh.bounds.Equals(marker), "Identical same-frame construction pose rewrote the mesh");
        // Reconfiguring timing must mark the pose dirty, so the next Update in the same frame
        // rewrites the mesh even though no time has passed.
        visual.ConfigureTiming(profile.PlaceDuration, profile.BreakDuration, profile.DestroyDuration);
        update.Invoke(visual, null);
        check(!formingMesh.bounds.Equals(marker), "Same-frame construction update skipped a dirty pose");
        formingMesh.bounds = marker;
        // Moving the start 2 s into the past, half of the 4 s build, must advance progress but not
        // finish it.
        started.SetValue(visual, Time.time - 2f);
        update.Invoke(visual, null);
        check(visual.ConstructionProgress > progress && visual.ConstructionProgress < 1f && !formingMesh.bounds.Equals(marker),
            "Advanced construction progress did not write the next pose");
        // Moving the start 5 s into the past, more than the 4 s duration, must finish construction
        // and put the original mesh back on the filter.
        started.SetValue(visual, Time.time - 4f - 1f);
        update.Invoke(visual, null);
        check(visual.ConstructionProgress == 1f && filter.sharedMesh == sourceMesh && !visual.HasConstructionGhost &&
            !visual.IsAnimating, "Terminal construction did not restore the source mesh");
    } finally {
        UnityEngine.Object.Destroy(fixture);
    }
}
/// <summary>
/// Returns whether damage permanently cancels a completion flash that is still pending. It builds a
/// detached fixture, finishes construction, lowers health before the flash begins, then restores
/// health and completes again to confirm the flash does not come back.
/// </summary>
private static bool CancelsPendingFlash(PieceSpec spec, SourceLifecycleProfile profile) {
    SourceBuildDefinition definition;
    if (!SourceBuildingAssets.TryResolve(spec, out definition)) return false;
    var fixture = PieceVisuals.Create(new BuildPiece { Id = 960003, Spec = spec, Health = profile.MaxHealth, MaxHealth = profile.MaxHealth },
        Vector3.up * 2400f, false, true);
    try {
        var sections = SourceSectionVisuals.Attach(fixture, spec, definition, 1f);
        if (sections == null) return false;
        sections.ConfigureTiming(profile.PlaceDuration, profile.BreakDuration, profile.DestroyDuration);
        var renderer = fixture.GetComponent<MeshRenderer>();
        var sourceMaterial = renderer.sharedMaterial;
        // Starts construction with the second argument at 95 percent of the build time, then
        // completes it immediately, which should leave a flash scheduled but not yet active.
        sections.BeginConstruction(profile.BuildTime, profile.BuildTime * 0.95f, true, true);
        sections.SetConstruction(1f);
        // Returns false when there is no pending flash or the material already changed, since the
        // cancellation cannot be tested without those.
        if (sections.CompletionFlash == null || sections.CompletionFlash.Age >= 0f ||
            renderer.sharedMaterial != sourceMaterial) return false;
        // Dropping health to 0.8 counts as damage and should remove the pending flash at once.
        sections.SetHealth(0.8f, false);
        bool cancelled = sections.CompletionFlash == null;
        // Restoring full health and repeating completion must not reschedule the flash, and must
        // leave the source material on the renderer.
        sections.SetHealth(1f, false);
        sections.SetConstruction(1f);
        return cancelled && sections.CompletionFlash == null && renderer.sharedMaterial == sourceMaterial;
    } finally {
        UnityEngine.Object.Destroy(fixture);
    }
}
}
}
