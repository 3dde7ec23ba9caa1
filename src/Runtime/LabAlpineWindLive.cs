/*
 * Runs a live in-game test that compares how fast Cold builds up in the native Alpine wind with
 * and without a placed wall. Start checks for a fresh offline shore session, sets the shared
 * _result to PENDING and launches the Run coroutine. Probe reads back the result. Run steps the
 * Compare iterator by hand and keeps the first failure. It then switches the storm off, removes
 * the wall, returns the Scout to its saved shore point and restores its saved Cold, stamina
 * multiplier and slip values. Compare jumps to Alpine, picks a windward site from
 * FindExposedTerrain and measures three matched phases.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Live check that a placed wall shelters the Scout from the native Alpine wind.
    /// </summary>
    internal static class LabAlpineWindLive
    {
        /// <summary>
        /// Distance upwind of the Scout where the wall is placed; ClearPathToWall adds 0.12 m to it
        /// for its ray length.
        /// </summary>
        private const float WallDistance = 2f;
        private static readonly CharacterAfflictions.STATUSTYPE Cold = CharacterAfflictions.STATUSTYPE.Cold;
        /// <summary>
        /// Base storm direction (4, 0, 1) normalized; FindExposedTerrain also tries the mirror with
        /// the x sign flipped.
        /// </summary>
        private static readonly Vector3 WindDirection = new Vector3(4f, 0f, 1f).normalized;
        /// <summary>
        /// Reflection handle through which Exposure reads the zone's own wind value at a point.
        /// </summary>
        private static readonly MethodInfo NativeWindExposure =
            AccessTools.Method(typeof(WindChillZone), "GetWindIntensityAtPoint");

        /// <summary>
        /// State shared between Run and Compare. Jumped tells cleanup a segment jump happened, and
        /// StormView and Wall are what cleanup must undo. Report is set only when every check
        /// passes, and Step prefixes any failure message with the stage that threw.
        /// </summary>
        private sealed class Fixture
        {
            public bool Jumped;
            public PhotonView StormView;
            public GameObject Wall;
            public string Report;
            public string Step = "native segment jump";
        }

        /// <summary>
        /// Null before any launch, PENDING while Run is active, then one PASS or FAIL line written
        /// by Run's finally block.
        /// </summary>
        private static string _result;

        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            var map = Singleton<MapHandler>.Instance;
            var scout = Character.localCharacter;
            // Any unmet precondition throws, and the PENDING test also rejects a second Start
            // while a run is still going. Both the current and incremental Cold must be exactly
            // zero so the later gains start from an empty store.
            if (_result == "PENDING" || !Application.isBatchMode || !Peak.Network.NetCode.Session.IsOffline || !PhotonNetwork.IsMasterClient || map == null || !MapHandler.ExistsAndInitialized || LoadingScreenHandler.loading || scout == null || scout.warping || !scout.data.fullyConscious || map.GetCurrentSegment() != Segment.Beach || scout.refs.afflictions.GetCurrentStatus(Cold) != 0f || scout.refs.afflictions.GetIncrementalStatus(Cold) != 0f)
            {
                throw new InvalidOperationException("A fresh private offline island at the shore is required");
            }
            // An island without Alpine is reported rather than thrown, and _result is left as it
            // was.
            if (!map.BiomeIsPresent(Biome.BiomeType.Alpine))
            {
                return "UNSUPPORTED native live Alpine wind: the loaded island has no Alpine";
            }
            // Set before the coroutine starts, so Probe sees PENDING from this call onward.
            _result = "PENDING";
            owner.StartCoroutine(Run(scout, map));
            return "STARTED native live Alpine wind";
        }

        internal static string Probe()
        {
            // A null result means no run was launched, including the unsupported-island case.
            return _result ?? "FAIL native live Alpine wind was not started";
        }

        private static IEnumerator Run(Character scout, MapHandler map)
        {
            var fixture = new Fixture();
            // Captured before anything changes so the shore return and the finally block can
            // restore them.
            var savedCenter = scout.Center;
            var afflictions = scout.refs.afflictions;
            float savedCold = afflictions.GetCurrentStatus(Cold);
            float savedStamina = scout.refs.climbing.climbingStamMinimumMultiplier;
            float savedSlip = scout.data.slippy;
            string failure = null;
            try
            {
                // C# forbids yield return inside a try that has a catch clause. So only MoveNext
                // sits inside the try and Current is yielded outside it. A throw ends the loop and
                // records the failing step's name.
                var steps = Compare(fixture, scout, map);
                // Disposing ends the iterator even when the loop breaks early.
                using ((IDisposable)steps)
                {
                    while (true)
                    {
                        bool advanced;
                        try { advanced = steps.MoveNext(); }
                        catch (Exception thrown)
                        {
                            failure = fixture.Step + ": " + thrown.GetBaseException().Message;
                            Debug.LogException(thrown.GetBaseException());
                            break;
                        }
                        if (!advanced) break;
                        yield return steps.Current;
                    }
                }

                // Cleanup runs whether or not Compare passed. Each stage records its error only if
                // no earlier failure exists, so the first cause is the one reported.
                try
                {
                    if (fixture.StormView != null)
                    {
                        // Switches the storm off with the same direction and strength arguments
                        // Compare used to silence it.
                        fixture.StormView.RPC("RPCA_ToggleWind", RpcTarget.All, false, WindDirection, 20f);
                    }
                }
                catch (Exception cleanup)
                {
                    if (failure == null) failure = cleanup.GetBaseException().Message;
                }

                if (fixture.Wall != null)
                {
                    UnityEngine.Object.DestroyImmediate(fixture.Wall);
                    fixture.Wall = null;
                }
                // Only a run that reached the Alpine jump needs the return trip.
                if (fixture.Jumped && scout != null)
                {
                    if (scout.warping)
                    {
                        // The timeout callback does nothing, so after 8 seconds execution simply
                        // continues and the Check below decides.
                        yield return new WaitUntil(() => scout == null || !scout.warping, TimeSpan.FromSeconds(8), () => { });
                    }
                    try
                    {
                        Check(scout != null && !scout.warping, "Scout did not finish the Alpine warp before cleanup");
                        // A NullReferenceException thrown while the beach is already current and
                        // its segment parent is active is only logged. Any other exception is
                        // recorded as a failure.
                        MapHandler.JumpToSegment(Segment.Beach);
                    }
                    catch (NullReferenceException shoreError)
                    when (map.GetCurrentSegment() == Segment.Beach &&
                          MapHandler.CurrentMapSegment.segmentParent != null &&
                          MapHandler.CurrentMapSegment.segmentParent.activeInHierarchy)
                    {
                        // Stock beach activation can throw after native objects are visible.
                        Debug.LogWarning("Live Alpine test: native shore activation finished before the stock return path threw. " + shoreError.StackTrace);
                    }
                    catch (Exception cleanup)
                    {
                        if (failure == null) failure = "native shore activation: " + cleanup.GetBaseException().Message;
                    }

                    // Let stock ordering settle before replaying the saved point.
                    yield return null;
                    // Waits for any warp started by the shore jump to end before replaying the
                    // saved point.
                    yield return new WaitUntil(() => scout == null || !scout.warping, TimeSpan.FromSeconds(8), () => { });
                    try
                    {
                        Check(scout != null && !scout.warping &&
                              map.GetCurrentSegment() == Segment.Beach,
                              "The Scout did not return to the shore");
                        scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, savedCenter, false);
                    }
                    catch (Exception cleanup)
                    {
                        if (failure == null) failure = cleanup.GetBaseException().Message;
                    }
                    yield return null;
                    yield return new WaitUntil(() => scout == null || !scout.warping, TimeSpan.FromSeconds(8), () => { });
                    // A Scout landing, for example, 2 m from savedCenter exceeds the 1.5 m
                    // tolerance and is recorded as a failure.
                    if (scout == null || scout.warping ||
                        Vector3.Distance(scout.Center, savedCenter) > 1.5f)
                    {
                        if (failure == null) failure = "Could not restore the Scout to the original shore position";
                    }
                }
            }
            finally
            {
                // Removes the wall here too in case the code above did not reach it.
                if (fixture.Wall != null) UnityEngine.Object.DestroyImmediate(fixture.Wall);
                if (scout != null)
                {
                    // Puts back the Cold, stamina multiplier and slip values saved before the run,
                    // whatever Compare changed.
                    afflictions.SetStatus(Cold, savedCold, true);
                    scout.refs.climbing.climbingStamMinimumMultiplier = savedStamina;
                    scout.data.slippy = savedSlip;
                }
                // PASS needs both no failure and a Report, which Compare sets only after its last
                // check. Otherwise the first failure, or a generic message, is reported.
                _result = failure == null && fixture.Report != null
                    ? fixture.Report + "; Scout returned to the shore and temporary wall removed"
                    : "FAIL native live Alpine wind: " + (failure ?? "comparison did not complete");
            }
        }

        private static IEnumerator Compare(Fixture fixture, Character scout, MapHandler map)
        {
            // Set before the jump so cleanup also returns the Scout if the jump itself throws.
            fixture.Jumped = true;
            MapHandler.JumpToSegment(Segment.Alpine);
            yield return null;
            // One frame lets the warp begin, then the code waits up to 10 s for it to finish in
            // Alpine.
            yield return new WaitUntil(() => !scout.warping && map.GetCurrentBiome() == Biome.BiomeType.Alpine, TimeSpan.FromSeconds(10), () => { });
            Check(!scout.warping && map.GetCurrentBiome() == Biome.BiomeType.Alpine, "Native Alpine jump did not finish");

            var scene = SceneManager.GetActiveScene();
            var zones = UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            WindChillZone zone = null;
            // Only active, enabled Cold zones in the active scene count. A second match throws, so
            // exactly one zone is measured.
            foreach (var candidate in zones)
            {
                if (candidate.gameObject.scene != scene || !candidate.isActiveAndEnabled ||
                    candidate.statusType != Cold) continue;
                Check(zone == null, "More than one active native Cold wind zone was present");
                zone = candidate;
            }
            // A zone with a zero application rate could not raise Cold, so it is rejected.
            Check(zone != null && zone.statusApplicationPerSecond > 0f,
                  "No active native Cold wind zone was present");
            fixture.StormView = zone.GetComponent<PhotonView>();
            Check(fixture.StormView != null, "The native wind zone was missing its PhotonView");

            // Start from an identified stock storm, then use its public view.
            fixture.StormView.RPC("RPCA_ToggleWind", RpcTarget.All, false, WindDirection, 20f);
            // The storm stays off during the site search; Cold is zeroed again just before it is
            // switched on.
            Check(!zone.windActive, "The native storm did not switch off before the matched samples");

            fixture.Step = "grounded windward lane";
            Vector3 spot = default;
            Vector3 direction = default;
            // spot and direction stay default until a site is accepted, so a zero direction later
            // means none was.
            int attempts = 0;
            // FindExposedTerrain is lazy, so each site is made only when asked for. Its no-site
            // exception surfaces here only if it runs to the end without yielding anything.
            foreach (var site in FindExposedTerrain(zone))
            {
                attempts++;
                scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, site.Item1, false);
                yield return null;
                yield return new WaitUntil(() => !scout.warping && scout.data.isGrounded,
                                           TimeSpan.FromSeconds(8), () => { });
                Check(!scout.warping, "The Scout must finish the candidate terrain warp");
                Vector3 settled = scout.Center;
                // A site is accepted only if the Scout settled grounded inside the zone, within
                // 1.25 m of the ray point, with exposure of at least 0.55. The 2.12 m upwind lane
                // must also be clear from where it actually stands.
                if (scout.data.isGrounded && zone.windZoneBounds.Contains(settled) &&
                    Vector3.Distance(settled, site.Item1) < 1.25f &&
                    Exposure(zone, settled) >= 0.55f &&
                    ClearPathToWall(settled, site.Item2, BuildSession.TerrainMask))
                {
                    spot = settled;
                    direction = site.Item2;
                    break;
                }
                // At most four warps are tried. For example, four rejected settlements end the
                // search and the Check below reports 4 attempts.
                if (attempts >= 4) break;
            }
            Check(direction != Vector3.zero,
                  "No candidate had a clear windward wall lane after " +
                  attempts + " native ground settlements");

            fixture.Step = "source wall creation";
            var spec = new PieceSpec(default, PieceKind.Wall, 1,
                BuildMaterial.Wood, BuildRules.FullMask(PieceKind.Wall), false);
            // Centre is WallDistance upwind of the Scout, then shifted by (0, 1.92, 2.56). For
            // example, spot (10, 5, 20) with direction (1, 0, 0) gives (8, 3.08, 17.44).
            var wallCenter = spot - direction * WallDistance -
                             new Vector3(0, 1.92f, 2.56f);
            fixture.Wall = PieceVisuals.Create(
                new BuildPiece { Id = 910100, Spec = spec },
                wallCenter, false, true);
            // Built inactive so phase 0 measures the storm with no wall. SyncTransforms pushes the
            // new transform to physics before any ray query.
            fixture.Wall.SetActive(false);
            Physics.SyncTransforms();

            // Prove the actual callback. This is the only case that writes the
            // stock affliction; the two matched ray samples above never do.
            fixture.Step = "native Cold initialization";
            var statusStore = scout.refs.afflictions;
            statusStore.SetStatus(Cold, 0f, true);
            fixture.StormView.RPC("RPCA_ToggleWind", RpcTarget.All, true, direction, 20f);
            Check(zone.windActive, "The native storm did not start");
            // Phase 0 has the wall inactive, phase 1 active and phase 2 destroyed. Both phases 0
            // and 2 must show exposure, so a wall that still shelters after destruction is caught.
            const int phases = 3;
            var gained = new float[phases];
            var factors = new float[phases];
            for (int phase = 0; phase < phases; phase++)
            {
                fixture.Step = "native Cold phase " + phase;
                bool covered = phase == 1;
                if (phase == 2)
                {
                    UnityEngine.Object.DestroyImmediate(fixture.Wall);
                    fixture.Wall = null;
                }
                else
                {
                    fixture.Wall.SetActive(covered);
                }
                Physics.SyncTransforms();
                yield return null;
                Check(zone.localCharacterInsideBounds && zone.windActive &&
                      scout.data.fullyConscious &&
                      AlpineWindShelter.IsSheltered(scout.Center, direction) == covered,
                      "Native storm or source wall was not in the expected state for phase " + phase);

                // Current plus incremental status is read, so Cold not yet folded into the current
                // value still counts.
                float start = statusStore.GetCurrentStatus(Cold) +
                              statusStore.GetIncrementalStatus(Cold);
                // Each phase runs for 0.46 s of game time. Every frame it checks that the Scout
                // stays within 0.6 m of spot and that shelter still matches the phase.
                float deadline = Time.time + 0.46f;
                while (Time.time < deadline)
                {
                    Check(zone.windActive && zone.localCharacterInsideBounds &&
                          Vector3.Distance(scout.Center, spot) < 0.6f &&
                          AlpineWindShelter.IsSheltered(scout.Center, direction) == covered,
                          "Scout or wall left the matched comparison during phase " + phase);
                    yield return null;
                }
                gained[phase] = statusStore.GetCurrentStatus(Cold) +
                                statusStore.GetIncrementalStatus(Cold) - start;
                // Read after the window, so it holds the zone's last exposure value for this
                // phase.
                factors[phase] = zone.windPlayerFactor;
            }
            // Exposure must be at least 0.55 without the wall and exactly 0 with it. Cold gain
            // must exceed 0.0005 in phase 0, stay below 0.00015 in phase 1 and exceed 0.001 after
            // removal.
            Check(factors[0] >= 0.55f && factors[1] == 0f && factors[2] >= 0.55f,
                  string.Format("Native wind exposure did not follow the wall: {0:F3}/{1:F3}/{2:F3}",
                                factors[0], factors[1], factors[2]));
            Check(gained[0] > 0.0005f && gained[1] < 0.00015f && gained[2] > 0.001f,
                  string.Format("Native Cold did not follow the wall: {0:F5}/{1:F5}/{2:F5}",
                                gained[0], gained[1], gained[2]));
            // Reached only after every check passes; Run appends the cleanup outcome to this text.
            fixture.Report = string.Format(
                "PASS native live Alpine wind: {0} {1} at Scout {2:F2}; ",
                scene.name, zone.name, spot) +
                string.Format("matched no wall / wall / removed exposure {0:F3}/{1:F3}/{2:F3}, ",
                              factors[0], factors[1], factors[2]) +
                string.Format("Cold gained {0:F5}/{1:F5}/{2:F5}",
                              gained[0], gained[1], gained[2]);
        }

        /// <summary>
        /// Yields (standing point, wind direction) pairs inside the zone bounds on demand, at most
        /// one per grid column.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(Vector3, Vector3)> FindExposedTerrain(
            WindChillZone zone)
        {
            var bounds = zone.windZoneBounds;
            int mask = BuildSession.TerrainMask;
            // Rays start 20 m above the bounds and reach down to its floor.
            float top = bounds.max.y + 20f;
            float length = top - bounds.min.y;
            int hits = 0, footing = 0, open = 0, selected = 0;
            float strongestExposure = 0f;
            // Rows run every 8 m in z, from 24 m inside the lower edge to 15 m short of the upper
            // one. Columns fan out from the centre x in 8 m steps on alternating sides: column 0
            // at 0, 1 at +8, 2 at −8, 3 at +16, up to column 30 at −120.
            for (float z = bounds.min.z + 24f; z < bounds.max.z - 15f; z += 8f)
                for (int column = 0; column < 31; column++)
                {
                    var origin = new Vector3(
                        bounds.center.x + ((column + 1) / 2) * ((column & 1) == 0 ? -8f : 8f),
                        top, z);
                    if (!Physics.Raycast(origin, Vector3.down, out var rayHit, length, mask,
                                         QueryTriggerInteraction.Ignore)) continue;
                    hits++;
                    // Keeps only flat hits (normal y at least 0.85) in the zone's scene that
                    // BuildTerrainContact accepts as static footing.
                    if (rayHit.normal.y < 0.85f || rayHit.collider.gameObject.scene !=
                        zone.gameObject.scene || !BuildTerrainContact.IsStaticFooting(rayHit.collider))
                        continue;
                    var rayBiome = rayHit.collider.GetComponentInParent<Biome>();
                    if (rayBiome == null || rayBiome.biomeType != Biome.BiomeType.Alpine)
                        continue;

                    // The standing point is 1 m above the hit and must itself lie inside the
                    // bounds.
                    var candidate = rayHit.point + Vector3.up;
                    if (!bounds.Contains(candidate)) continue;
                    footing++;
                    float exposure = Exposure(zone, candidate);
                    strongestExposure = Mathf.Max(strongestExposure, exposure);
                    // Tries the mirrored x sign first, then the base direction; the first one that
                    // passes is yielded and the other is skipped.
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        var wind = new Vector3(sign * WindDirection.x, 0, WindDirection.z);
                        var start = rayHit.point + Vector3.up * 0.18f;
                        if (!ClearPathToWall(start, wind, mask)) continue;
                        // The source wall is centered 2 m upwind and 5 m
                        // wide, so every selected character point needs a
                        // clear two-metre path to that side, not merely to
                        // the terrain under the character.
                        if (!ClearPathToWall(candidate, wind, mask)) continue;
                        open++;
                        // Exposure depends only on the point, and this 0.65 cut is stricter than
                        // Compare's 0.55 check after settling.
                        if (exposure < 0.65f) continue;
                        selected++;
                        yield return (candidate, wind);
                        break;
                    }
                }
            // Reached only when enumeration runs to the end; the counters show which filter
            // removed the sites.
            if (selected == 0)
            {
                throw new InvalidOperationException("No exposed static Alpine footing inside " +
                    zone.name + ": " + string.Format(
                        "surface hits {0}, usable footing {1}, clear upwind {2}, peak exposure {3:F3}",
                        hits, footing, open, strongestExposure));
            }
        }

        /// <summary>
        /// True when nothing on the mask lies within 2.12 m upwind of the point, ignoring triggers.
        /// </summary>
        private static bool ClearPathToWall(Vector3 point, Vector3 wind, int mask)
        {
            return !Physics.Raycast(point, -wind, WallDistance + .12f,
                                    mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Passes the zone's own lower threshold and margin to GetWindIntensityAtPoint and unboxes
        /// the float result.
        /// </summary>
        private static float Exposure(WindChillZone zone, Vector3 point)
        {
            return (float)NativeWindExposure.Invoke(zone, new object[] {
                point, zone.lightVolumeSampleThreshold_lower,
                zone.lightVolumeSampleThreshold_margin
            });
        }

        /// <summary>
        /// Throws so Run can catch the failure and prefix it with the current fixture.Step.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
