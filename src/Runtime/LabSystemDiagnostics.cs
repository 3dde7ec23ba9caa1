/*
 * Collects lab diagnostics for the running game and runs a timed large-build check against the
 * live build session. Read counts scene objects, loaded assets and session state, serializes them,
 * and keeps the current material instance IDs so the next call can list materials created since
 * then. Unpause presses the native resume button and then checks that the pause menu closed.
 * StartBuildStress checks its preconditions, sets the shared _stressResult to "PENDING", and runs
 * MeasureBuildStress on the owner's coroutine through ObserveBuildStress, which turns any
 * exception into a FAIL result. ProbeBuildStress returns that field. MeasureBuildStress lays out
 * pieces in a separate BuildWorld, applies that snapshot to the live world and samples frame
 * times, optionally runs wall edits for a soak period, then restores the original snapshot and
 * checks that everything was removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Source-backed Island system checks for native scene, editor, pause, and audio state.
    /// </summary>
    internal static class LabSystemDiagnostics
    {
        /// <summary>
        /// Serialized field by field by BuildSerializer. Each count is taken at the moment Read
        /// runs.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public string Scene;
            public double Seconds;
            public long ManagedBytes;
            public int SceneTransforms;
            public int Meshes;
            public int Materials;
            public int Textures;
            public int SourceInstances;
            public int SourceCueVoices;
            public int RenderProxyBones;
            public int Gliders;
            public int Pieces;
            public int Visuals;
            public float ListenerVolume;
            /// <summary>
            /// Holds the name and instance ID of each material absent from the previous Read. It is
            /// empty on the first call.
            /// </summary>
            public string[] NewMaterials;
        }

        /// <summary>
        /// Holds the material instance IDs seen by the last Read. It stays null until the first
        /// call, so that first report lists no new materials.
        /// </summary>
        private static HashSet<int> _previousMaterials;
        /// <summary>
        /// Holds the shared build-check status: null before any start, "PENDING" while running,
        /// then the success message or a FAIL message. The PENDING value also blocks a second
        /// start.
        /// </summary>
        private static string _stressResult;

        internal static string Read(BuildSession session)
        {
            // Runs before any query, so an exception from LabAudioSilence.Validate ends the call
            // with no report.
            LabAudioSilence.Validate();
            long memory = GC.GetTotalMemory(false);
            // Unity object queries are not allocation-free; they run only on an explicit diagnostics request.
            Transform[] transforms = UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Resources.FindObjectsOfTypeAll also returns loaded assets and inactive objects, not
            // only scene objects. These counts can therefore exceed what the scene itself uses.
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            Report report = new Report
            {
                Scene = SceneManager.GetActiveScene().name,
                Seconds = Time.realtimeSinceStartupAsDouble,
                ManagedBytes = memory,
                SceneTransforms = transforms.Length,
                Meshes = Resources.FindObjectsOfTypeAll<Mesh>().Length,
                Materials = materials.Length,
                Textures = Resources.FindObjectsOfTypeAll<Texture>().Length,
                SourceInstances = UnityEngine.Object.FindObjectsByType<ImportedModelLifetime>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None).Length,
                SourceCueVoices = UnityEngine.Object.FindObjectsByType<AudioSource>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None).Count(
                        s => s.name.StartsWith("Source cue voice ", StringComparison.Ordinal)),
                RenderProxyBones = transforms.Count(
                    t => t.name.StartsWith("Pickaxe render bone ", StringComparison.Ordinal)),
                Gliders = UnityEngine.Object.FindObjectsByType<RebootGlide>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None).Length,
                Pieces = session.World.Pieces.Count,
                Visuals = session.Visuals.Count,
                ListenerVolume = AudioListener.volume,
                NewMaterials = _previousMaterials == null ? Array.Empty<string>()
                    : materials.Where(m => !_previousMaterials.Contains(m.GetInstanceID()))
                        .Select(m => m.name + " #" + m.GetInstanceID()).ToArray()
            };
            // Replaced only after the report is built, so NewMaterials compares against the
            // previous call. For example, if call one sees IDs {1,2} and call two sees {1,2,3},
            // call two lists only "#3".
            _previousMaterials = materials.Select(m => m.GetInstanceID()).ToHashSet();
            return "DIAGNOSTICS " + BuildSerializer.Serialize(report);
        }

        internal static string Unpause()
        {
            // Invokes the resume button's onClick listeners, which matches a user click.
            if (GUIManager.InPauseMenu)
            {
                GUIManager.instance.pauseMenuMainPage.resumeButton.onClick.Invoke();
            }
            // Checks again after the click so a menu that stays open fails loudly. If no menu was
            // open, the method passes straight through.
            if (GUIManager.InPauseMenu) throw new InvalidOperationException("Native pause menu did not close");
            return "PASS native pause menu closed";
        }

        internal static string StartBuildStress(MonoBehaviour owner, BuildSession session, bool soak = false)
        {
            LabAudioSilence.Validate();
            // Requires the Airport scene, a ready and initialized authority session, offline
            // Photon mode and an empty world. The empty world matters because cleanup later
            // requires zero pieces after restoring the original snapshot.
            if (_stressResult == "PENDING" || SceneManager.GetActiveScene().name != "Airport"
                || !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority
                || !Photon.Pun.PhotonNetwork.OfflineMode || session.World.Pieces.Count != 0)
                throw new InvalidOperationException(
                    "A fresh private offline Airport is required for the large-build check");
            // Set before the coroutine starts, so a repeated start is rejected and
            // ProbeBuildStress reports PENDING until the callback or a failure overwrites it.
            _stressResult = "PENDING";
            // The report callback writes the final PASS message into _stressResult.
            owner.StartCoroutine(ObserveBuildStress(MeasureBuildStress(session, soak, result => _stressResult = result)));
            return soak ? "STARTED native mixed-build soak" : "STARTED native large-build check";
        }

        /// <summary>
        /// Not cleared after reading, so a finished result persists until the next start.
        /// </summary>
        internal static string ProbeBuildStress() => _stressResult ?? "FAIL large-build check has not started";

        /// <summary>
        /// Steps the inner enumerator by hand because C# cannot yield inside a try that has a
        /// catch. Only MoveNext is wrapped, so each exception ends the run. An exception leaving
        /// MoveNext still runs the inner iterator's finally blocks, which means the world restore
        /// in MeasureBuildStress still happens.
        /// </summary>
        private static IEnumerator ObserveBuildStress(IEnumerator run)
        {
            // If this wrapper is disposed while suspended, the finally disposes the inner
            // enumerator too, which runs its pending finally blocks.
            try
            {
                while (true)
                {
                    try
                    {
                        if (!run.MoveNext()) break;
                    }
                    catch (Exception ex)
                    {
                        // Overwrites PENDING so that ProbeBuildStress reports the failure.
                        _stressResult = "FAIL large-build check: " + ex.Message;
                        break;
                    }
                    // Passes the inner yield instruction, such as WaitForSecondsRealtime, on to
                    // Unity so the wait is honoured.
                    yield return run.Current;
                }
            }
            finally
            {
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Succeeds only by calling report. Every failed check throws instead. soakDuration is in
        /// real seconds. controller and profile are optional, and when they are null the tool
        /// switching and phase sampling are skipped.
        /// </summary>
        internal static IEnumerator MeasureBuildStress(
            BuildSession session, bool soak, Action<string> report, int soakDuration = 180,
            BuilderController controller = null, LabIslandProfile profile = null)
        {
            // Width 16 gives up to 256 cells for a soak, and width 12 gives up to 144. count is
            // also capped by MaxPieces and MaxPiecesPerPlayer; for example, a soak with MaxPieces
            // 200 places 200.
            int width = soak ? 16 : 12;
            BuildWorld world = session.World;
            Character player = Character.localCharacter;
            int count = Math.Min(width * width, Math.Min(world.Options.MaxPieces,
                world.Options.MaxPiecesPerPlayer));
            // Captured before anything changes, so the finally block can put the live world back.
            WorldSnapshot original = world.Snapshot();
            // Confirms the session still holds the same world, the same local character, and a
            // ready player. It is rechecked after every long wait.
            bool BindingReady() => world == session.World && Character.localCharacter == player
                && BuilderController.PlayerReady();
            if (profile != null)
            {
                profile.Begin("idle");
                yield return new WaitForSecondsRealtime(120f);
                profile.End();
                if (!BindingReady())
                    throw new InvalidOperationException("The native player or scene changed during idle sampling");
            }
            // The soak world has zero placement cost, caps equal to count and timed construction.
            // The plain check copies the live options. Pieces are placed here, not in the live
            // world.
            var synthetic = soak
                ? new BuildWorld(new WorldOptions { InitialResources = world.Options.InitialResources,
                    ResourceCap = world.Options.ResourceCap, PlacementCost = 0, MaxPieces = count,
                    MaxPiecesPerPlayer = count, TimedConstruction = true })
                : new BuildWorld(world.Options);
            Vector3 anchor = player.Center - session.Origin;
            // Converts the player's offset from the origin into grid indices. For example, anchor
            // (12, y, 12) gives firstX = floor(2.34) = 2 and firstZ = 2 + 3 = 5.
            int firstX = Mathf.FloorToInt(anchor.x / 5.12f);
            int firstZ = Mathf.FloorToInt(anchor.z / 5.12f) + 3;
            int actor = session.Network.LocalActor;
            foreach (BuildMaterial material in new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal })
                synthetic.GrantResources(actor, material, world.Options.ResourceCap);
            for (int i = 0; i < count; i++)
            {
                // Lays cells out row by row. i % width steps along x, centred on firstX, and i /
                // width steps along z. With width 12 and i = 13, x = firstX - 5 and z = firstZ +
                // 1.
                var cell = new GridCell(firstX - width / 2 + i % width, 0, firstZ + i / width);
                // Cycles through enum values 0, 1 and 2.
                BuildMaterial material = (BuildMaterial)(i % 3);
                PieceKind kind = soak ? (PieceKind)(i % 4) : PieceKind.Wall;
                // In a soak, kind cycles every piece and rotation every four pieces, so i = 5
                // gives kind 1, rotation 1. Otherwise every piece is a wall with rotation i % 4.
                int rotation = soak ? i / 4 % 4 : i % 4;
                string error;
                BuildPiece ignoredPiece;
                // Any rejected placement aborts the whole check.
                if (!synthetic.TryPlace(actor, new PieceSpec(cell, kind, rotation, material, -1, true),
                    out ignoredPiece, out error)) throw new InvalidOperationException("Synthetic wall layout rejected: " + error);
            }
            // Advances the synthetic clock 30 seconds before snapshotting, so timed construction
            // has progressed.
            synthetic.AdvanceTime(30d);

            // Stores one millisecond frame time per yielded frame, 120 per state.
            var baselineFrames = new float[120];
            var loadedFrames = new float[120];
            for (int frame = 0; frame < 120; frame++)
            {
                yield return null;
                baselineFrames[frame] = Time.unscaledDeltaTime * 1000f;
            }
            if (!BindingReady())
                throw new InvalidOperationException("The native player or scene changed during the baseline");

            WorldSnapshot loaded = synthetic.Snapshot();
            // Keeps the applied snapshot's clock from falling behind the live world's clock.
            loaded.Now = Math.Max(loaded.Now, world.Now);
            var roots = new HashSet<GameObject>();
            double soakSeconds = 0;
            int completedEdits = 0;
            long managedAfterStatic = 0;
            long managedAfterSoak = 0;
            int meshesAfterStatic = 0;
            int meshesAfterSoak = 0;
            int materialsAfterStatic = 0;
            int materialsAfterSoak = 0;
            var editFrames = new float[120];
            float editFrameP95 = 0f;
            float editFrameMax = 0f;
            double editMs = 0;
            double staticTime;
            double removeTime;
            try
            {
                // staticTime covers applying the snapshot plus Reconcile creating the visuals.
                Stopwatch timer = Stopwatch.StartNew();
                string error;
                if (!world.ApplySnapshot(loaded, out error)) throw new InvalidOperationException(error);
                session.Reconcile();
                staticTime = timer.Elapsed.TotalMilliseconds;

                // Requires one visual per piece, each with an enabled MeshCollider. roots gathers
                // every root seen, dropping destroyed ones, so cleanup can later be checked
                // against all of them.
                void Validate()
                {
                    if (session.Visuals.Count != count || session.Visuals.Values.Any(root => root == null
                        || root.GetComponent<MeshCollider>()?.enabled != true))
                        throw new InvalidOperationException("Large build lost native source geometry or collision");
                    roots.RemoveWhere(root => root == null);
                    roots.UnionWith(session.Visuals.Values);
                }
                Validate();

                for (int frame = 0; frame < 120; frame++)
                {
                    yield return null;
                    loadedFrames[frame] = Time.unscaledDeltaTime * 1000f;
                }
                if (profile != null)
                {
                    profile.Begin("static");
                    yield return new WaitForSecondsRealtime(35f);
                    profile.End();
                    if (!BindingReady())
                        throw new InvalidOperationException("The native player or scene changed during static sampling");
                }
                if (soak)
                {
                    // Takes up to 24 walls from the live world after the snapshot is applied.
                    int[] activeWalls = world.Pieces.Values.Where(
                        piece => piece.Spec.Kind == PieceKind.Wall).Take(24).Select(piece => piece.Id).ToArray();
                    int wallFullMask = BuildRules.FullMask(PieceKind.Wall);
                    const int wallEditMask = 495;
                    void EditWalls(int mask)
                    {
                        foreach (int id in activeWalls)
                        {
                            string editError;
                            if (!world.TryEdit(actor, id, mask, out editError)) throw new InvalidOperationException(editError);
                        }
                        session.Reconcile();
                        Validate();
                    }
                    // Runs one edit and restore pass with a tool switch before the memory
                    // baseline, so first-use allocations are not counted as soak growth.
                    EditWalls(wallEditMask);
                    controller?.SetActive(true);
                    yield return null;
                    EditWalls(wallFullMask);
                    controller?.SelectPickaxe();
                    yield return new WaitForSecondsRealtime(3f);
                    // These values after the static build are paired with the after-soak values in
                    // the final message.
                    managedAfterStatic = GC.GetTotalMemory(false);
                    meshesAfterStatic = Resources.FindObjectsOfTypeAll<Mesh>().Length;
                    materialsAfterStatic = Resources.FindObjectsOfTypeAll<Material>().Length;
                    if (profile != null)
                    {
                        profile.Begin("edit-tools");
                        yield return null;
                    }
                    double started = Time.realtimeSinceStartupAsDouble;
                    // Each cycle waits 120 frames and then 12 s, so the default 180 s allows at
                    // most 15 cycles.
                    while (Time.realtimeSinceStartupAsDouble - started < soakDuration)
                    {
                        if (!BindingReady())
                            throw new InvalidOperationException("The native player or scene changed during the build soak");
                        timer.Restart();
                        // Even cycles apply the edit mask and odd cycles restore the full mask.
                        EditWalls(completedEdits % 2 == 0 ? wallEditMask : wallFullMask);
                        profile?.MarkEdit(timer.Elapsed.TotalMilliseconds);
                        editMs = Math.Max(editMs, timer.Elapsed.TotalMilliseconds);
                        // Native tool presentation is part of the soak, not merely scripted visual state.
                        if (controller != null)
                        {
                            profile?.MarkToolChange();
                            // Even cycles activate the build tool and odd cycles equip the
                            // pickaxe. Both flags are then checked against the expected state.
                            if (completedEdits % 2 == 0) controller.SetActive(true);
                            else controller.SelectPickaxe();
                            if (controller.Active != (completedEdits % 2 == 0)
                                || controller.PickaxeEquipped != (completedEdits % 2 != 0))
                                throw new InvalidOperationException("The tool did not switch during the build soak");
                        }
                        completedEdits++;
                        for (int frame = 0; frame < 120; frame++)
                        {
                            yield return null;
                            editFrames[frame] = Time.unscaledDeltaTime * 1000f;
                        }
                        // Once the 120 samples are sorted, index 113 approximates the 95th
                        // percentile and index 119 is the maximum. The worst of each across cycles
                        // is kept.
                        Array.Sort(editFrames);
                        editFrameP95 = Mathf.Max(editFrameP95, editFrames[113]);
                        editFrameMax = Mathf.Max(editFrameMax, editFrames[119]);
                        yield return new WaitForSecondsRealtime(12f);
                    }
                    profile?.End();
                    soakSeconds = Time.realtimeSinceStartupAsDouble - started;
                    managedAfterSoak = GC.GetTotalMemory(false);
                    meshesAfterSoak = Resources.FindObjectsOfTypeAll<Mesh>().Length;
                    materialsAfterSoak = Resources.FindObjectsOfTypeAll<Material>().Length;
                }

                if (profile != null)
                {
                    profile.Begin("cleanup");
                    yield return null;
                }
            }
            finally
            {
                // Runs on normal completion, on an exception and on early disposal. The original
                // snapshot is restored only if the session still holds the same world, with its
                // clock moved to now so time does not run backwards.
                controller?.StowTools();
                Stopwatch restore = Stopwatch.StartNew();
                if (world == session.World)
                {
                    original.Now = world.Now;
                    string clearError;
                    // An exception thrown here replaces any exception already leaving the try
                    // block.
                    if (!world.ApplySnapshot(original, out clearError)) throw new InvalidOperationException(clearError);
                    session.Reconcile();
                }
                removeTime = restore.Elapsed.TotalMilliseconds;
            }
            // Right after the restore, every root ever seen must be inactive or destroyed.
            if (roots.Any(root => root != null && root.activeInHierarchy))
                throw new InvalidOperationException("Full snapshot cleanup left a removed structure active");
            // Waits so that Unity's deferred destruction completes, after which every root must
            // compare equal to null.
            yield return new WaitForSecondsRealtime(3f);
            profile?.End();
            if (world.Pieces.Count != 0 || session.Visuals.Count != 0 || roots.Any(root => root != null))
                throw new InvalidOperationException("Large-build cleanup left structures or detached roots alive");
            if (profile != null)
            {
                profile.Begin("idle-after");
                yield return new WaitForSecondsRealtime(25f);
                profile.End();
                if (!BindingReady())
                    throw new InvalidOperationException("The native player or scene changed during post-cleanup sampling");
            }

            // Sorting enables the percentiles: index 60 is the median and index 113 is roughly
            // p95.
            Array.Sort(baselineFrames);
            Array.Sort(loadedFrames);
            string message =
                "PASS native large build: " + count + " completed " + (soak ? "mixed pieces" : "walls") + " across three materials, source render/collision and cleanup; "
                + "snapshot+visual create/remove " + staticTime.ToString("F1") + "/"
                + removeTime.ToString("F1") + "ms; " + loadedFrames.Length + " sampled frames per state, "
                + "baseline p50/p95 " + baselineFrames[60].ToString("F2") + "/" + baselineFrames[113].ToString("F2")
                + "ms, loaded " + loadedFrames[60].ToString("F2") + "/" + loadedFrames[113].ToString("F2") + "ms.";
            if (soak)
                message += " Soak " + soakSeconds.ToString("F1") + "s, " + completedEdits + " edit cycles of up to 24 walls, "
                    + "worst sampled edit frame p95/max " + editFrameP95.ToString("F2") + "/"
                    + editFrameMax.ToString("F2") + "ms, longest edit batch " + editMs.ToString("F1") + "ms; "
                    + "managed bytes " + managedAfterStatic + "/" + managedAfterSoak
                    + ", meshes " + meshesAfterStatic + "/" + meshesAfterSoak
                    + ", materials " + materialsAfterStatic + "/" + materialsAfterSoak + ".";
            // Reached only when every check passed.
            report(message);
        }
    }
}
