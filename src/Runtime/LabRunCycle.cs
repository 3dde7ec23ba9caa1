/*
 * Runs a lab stress test that takes a solo offline player from the Airport scene to an island,
 * builds a wall, kills the player and returns to the Airport, checking cleanup at every stage.
 * Start checks preconditions and schedules Run, wrapped in Observe, on the caller's MonoBehaviour.
 * Observe turns any exception into a FAIL message in _result, which Probe reports. Run sets
 * _syntheticRun so the two Harmony prefixes skip achievement and stat calls, and clears it in its
 * finally block. Profile mode does one loop with build-stress measurements in both scenes;
 * otherwise it does two plain loops.
 */
using System;
using System.Collections;
using HarmonyLib;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    /// <summary>Native solo Airport→island→death→Airport cycle stress using offline PUN.</summary>
    internal static class LabRunCycle
    {
        /// <summary>
        /// Holds "PENDING" while a run is in progress and a PASS or FAIL message afterwards; null
        /// means no run was started.
        /// </summary>
        private static string _result;

        /// <summary>Suppresses achievements and stats while the synthetic run is active.</summary>
        private static bool _syntheticRun;

        /// <summary>
        /// Returns at once; the outcome is read later through Probe. A start is refused while a run
        /// is pending, and also unless PUN is offline, this client is the authority, the Airport is
        /// ready and no pieces exist.
        /// </summary>
        internal static string Start(MonoBehaviour owner, BuildSession session,
            BuilderController controller, bool profile = false)
        {
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            if (_result == "PENDING" || !PhotonNetwork.OfflineMode
                || !session.Network.IsAuthority || !Ready("Airport", session)
                || session.World.Pieces.Count != 0)
            {
                throw new InvalidOperationException("Start with an empty private offline Airport");
            }
            // Set before the coroutine is scheduled, so a second Start made in the same frame is
            // refused by the check above.
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session, controller, profile)));
            return profile ? "STARTED native Airport-to-island build soak"
                : $"STARTED repeated native run cycle";
        }

        /// <summary>
        /// Before any Start this reports a FAIL, so a caller polling too early never sees a pass.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL native run cycle was not started";

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so the inner iterator is stepped
        /// by hand. An exception ends the coroutine with a FAIL result instead of reaching Unity.
        /// Disposing run executes Run's finally block, which clears _syntheticRun and stows the
        /// tools even after a failure.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            using ((IDisposable)run)
            {
                while (true)
                {
                    try { if (!run.MoveNext()) break; }
                    catch (Exception error)
                    {
                        _result = $"FAIL native run cycle: {error.Message}";
                        break;
                    }
                    // Forwards whatever the inner iterator yielded, so Unity still honours its
                    // WaitUntil and null frame waits.
                    yield return run.Current;
                }
            }
        }

        private static bool Ready(string scene, BuildSession session) =>
            SceneManager.GetActiveScene().name == scene && BuilderController.PlayerReady()
                && session.Initialized;

        /// <summary>
        /// True only when the builder, both rigs and input isolation are all idle. It serves as the
        /// cleanup check after each soak, after death and after the Airport return.
        /// </summary>
        private static bool ToolsReleased(BuilderController controller) =>
            !controller.OwnsInput && !controller.Editing && !controller.EditPending
                && !ToolPoseRig.IsDriving && !ToolCameraRig.IsActive && !InputIsolation.Suppressing;

        private static IEnumerator Run(BuildSession session, BuilderController controller, bool profile)
        {
            // The second loop of a plain run reaches the tool through SelectPickaxe rather than
            // SetActive, so both paths are exercised.
            int runs = profile ? 1 : 2;
            string airportProfile = null, islandProfile = null;
            int completed = 0;
            bool ended = false;
            // Flips ended when the game reports a run end; it is subscribed only around the death
            // step.
            Action runEnded = () => ended = true;

            // Throws with the 1-based loop number and the current scene, for example "Run 2:
            // native Airport return failed (scene Airport)".
            void Require(bool condition, string failure)
            {
                if (!condition)
                    throw new InvalidOperationException(
                        $"Run {completed + 1}: {failure} (scene {SceneManager.GetActiveScene().name})");
            }

            // True once the authority has created a live visual for the id.
            bool Placed(int id) => session.Visuals.TryGetValue(id, out var piece) && piece != null;

            _syntheticRun = true;
            try
            {
                // completed is both the loop counter and the count reported in the PASS message.
                for (; completed < runs; ++completed)
                {
                    if (profile)
                    {
                        Action<string> airport = value => airportProfile = value;
                        // The measurement is stepped inline and each of its yields is forwarded.
                        // Its callback stores the report, and a null report means it never
                        // finished.
                        var profiler = LabSystemDiagnostics.MeasureBuildStress(session,
                            true, airport, controller: controller);
                        using ((IDisposable)profiler)
                        {
                            while (profiler.MoveNext())
                                yield return profiler.Current;
                            Require(airportProfile != null && ToolsReleased(controller),
                                "Airport build soak left tool or input state active");
                        }
                    }

                    // Kept so the wait below can tell that a fresh character was spawned on the
                    // island.
                    var airportPlayer = Character.localCharacter;
                    var entry = LabOfflineSession.StartIsland();
                    Require(entry.StartsWith("STARTED", StringComparison.Ordinal), entry);
                    // On timeout the empty action simply resumes the coroutine. The Require that
                    // follows repeats the condition and fails with a message.
                    yield return new WaitUntil(() => SceneManager.GetActiveScene().name != "Airport"
                        && Character.localCharacter != airportPlayer
                        && BuilderController.PlayerReady() && session.Initialized,
                        TimeSpan.FromSeconds(90), () => { });
                    Require(SceneManager.GetActiveScene().name != "Airport"
                        && BuilderController.PlayerReady() && session.Initialized
                        && Character.localCharacter != airportPlayer
                        && session.World.Pieces.Count == 0,
                        "native island entry did not reset the world");
                    LabAudioSilence.Validate();

                    if (profile)
                    {
                        Action<string> island = value => islandProfile = value;
                        var profiler = LabSystemDiagnostics.MeasureBuildStress(session,
                            true, island, controller: controller);
                        using ((IDisposable)profiler)
                        {
                            while (profiler.MoveNext())
                                yield return profiler.Current;
                            Require(islandProfile != null && ToolsReleased(controller),
                                "Island build soak left tool or input state active");
                        }
                    }

                    var scout = Character.localCharacter;
                    var spec = LabBuildLifecycle.FindWall(session, true);
                    Require(spec != null, "no clear island wall placement near the spawn");
                    spec.Material = BuildMaterial.Metal;
                    // Read before the request is queued, so the waits below can find the new
                    // wall's visual under this id.
                    int wallId = session.World.Snapshot().NextId;
                    Require(session.Request(new BuildCommand { Op = "place", Spec = spec }),
                        "island wall was not queued");
                    yield return new WaitUntil(() => Placed(wallId),
                        TimeSpan.FromSeconds(3), () => { });
                    Require(Placed(wallId), "island wall was not placed by the authority");
                    var visual = session.Visuals[wallId];
                    // The wall must carry an enabled collider with a mesh, not just a visible
                    // model.
                    var collider = visual.GetComponent<MeshCollider>();
                    Require(collider != null && collider.enabled && collider.sharedMesh != null,
                        "island wall lacks source collision");
                    yield return new WaitUntil(() => FortniteConstructionAudio.LoopSource(wallId) != null,
                        TimeSpan.FromSeconds(2), () => { });
                    var loop = FortniteConstructionAudio.LoopSource(wallId);
                    Require(loop != null, "island wall did not start construction audio");

                    // The first loop turns the builder on and later loops select the pickaxe.
                    // Either way, the tool must take input after one frame.
                    if (completed == 0)
                        controller.SetActive(true);
                    else
                        controller.SelectPickaxe();
                    yield return null;
                    Require(controller.OwnsInput && InputIsolation.Suppressing,
                        "tool did not acquire native input before death");
                    // Cleared before subscribing, so a flag left from the previous loop cannot
                    // satisfy this loop's wait.
                    ended = false;
                    GlobalEvents.OnRunEnded += runEnded;
                    // The finally unsubscribes even when the coroutine is disposed during the
                    // wait.
                    try
                    {
                        Character.Die();
                        yield return new WaitUntil(() => scout != null && scout.data.dead && ended
                            && ToolsReleased(controller),
                            TimeSpan.FromSeconds(5), () => { });
                    }
                    finally
                    {
                        GlobalEvents.OnRunEnded -= runEnded;
                    }
                    Require(scout != null && scout.data.dead && ended,
                        "native death or solo run end was not observed");
                    Require(ToolsReleased(controller), "death left tool, camera, input or edit state active");
                    // Death alone must not remove the wall; its removal is expected only when the
                    // scene changes.
                    Require(session.Visuals.TryGetValue(wallId, out var deathWall) && deathWall != null,
                        "death removed the placed wall before the scene changed");

                    var game = UnityEngine.Object.FindFirstObjectByType<GameOverHandler>();
                    Require(game != null, "native Airport return handler was missing");
                    game.LoadAirport();
                    yield return new WaitUntil(() => Ready("Airport", session)
                        && Character.localCharacter != scout,
                        TimeSpan.FromSeconds(90), () => { });
                    Require(Ready("Airport", session)
                        && Character.localCharacter != scout,
                        "native Airport return failed");
                    // visual == null relies on Unity's overloaded equality, where a destroyed
                    // object compares equal to null. This confirms the wall's GameObject was
                    // destroyed and its audio voice stopped.
                    Require(session.World.Pieces.Count == 0 && session.Visuals.Count == 0
                        && visual == null && FortniteConstructionAudio.LoopSource(wallId) == null
                        && (loop == null || !loop.isPlaying),
                        "Airport return left an island piece, visual or construction voice");
                    // No BuildPieceTag or RebootGlide object may remain anywhere in the loaded
                    // scenes.
                    Require(ToolsReleased(controller)
                        && UnityEngine.Object.FindObjectsByType<BuildPieceTag>(FindObjectsSortMode.None).Length == 0
                        && UnityEngine.Object.FindObjectsByType<RebootGlide>(FindObjectsSortMode.None).Length == 0,
                        "Airport return left a live mod fixture");
                    LabAudioSilence.Validate();
                }
                _result = $"PASS native run cycle: {completed} Airport → island → death → Airport loops; "
                    + "native solo run end, tool/input cleanup, island source wall and construction audio removed, fresh player and empty world on each return.";
                // In profile mode both build-soak reports are appended to the result.
                if (profile)
                    _result += "\nAirport: " + airportProfile + "\nIsland: " + islandProfile;
            }
            finally
            {
                // Runs on completion, on exception, and on disposal through Observe.
                _syntheticRun = false;
                controller.StowTools();
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so achievements are
        /// dropped while the synthetic run is active.
        /// </summary>
        [HarmonyPatch(typeof(AchievementManager), "ThrowAchievement")]
        private static class FixtureAchievement
        {
            private static bool Prefix() => !_syntheticRun;
        }

        /// <summary>
        /// Same suppression for stat writes.
        /// </summary>
        [HarmonyPatch(typeof(AchievementManager), "SetSteamStatInternal")]
        private static class FixtureStat
        {
            private static bool Prefix() => !_syntheticRun;
        }
    }
}
