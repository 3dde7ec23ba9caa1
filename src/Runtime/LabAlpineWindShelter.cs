/*
 * Runs synchronous checks of AlpineWindShelter.IsSheltered against real build pieces placed under
 * one temporary parent object. It then calls the WindChillZone ApplyStatus method on a hand-built
 * zone. A solid wall is tested upwind, downwind, out of range, with its collider disabled and
 * against a blueprint. Walls built from two other masks follow, one carrying a door that is
 * checked closed and open. The finally block restores the stamina multiplier and Cold and destroys
 * the parent, which removes every piece and the test zone.
 */
using System;
using HarmonyLib;
using UnityEngine;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>Private fixture for wall-aware Alpine wind shelter.</summary>
    internal static class LabAlpineWindShelter
    {
        internal static string Run()
        {
            LabAudioSilence.Validate();
            var scout = Character.localCharacter;
            if (scout == null) throw new InvalidOperationException("An offline Scout is required");
            var fixture = new GameObject("Private Alpine wind fixture");
            // Wall, aperture and door layouts sit at this origin, then 15 m and 30 m along x, so
            // their samples do not overlap.
            var origin = new Vector3(910, 440, 910);
            int checks = 0;
            var climbing = scout.refs.climbing;
            float savedMultiplier = climbing.climbingStamMinimumMultiplier;
            var statusStore = scout.refs.afflictions;
            var cold = CharacterAfflictions.STATUSTYPE.Cold;
            float savedCold = statusStore.GetCurrentStatus(cold);

            // Counts checks; Piece also uses the count for ids. For example, the first wall gets
            // 910000 and the blueprint, built after four checks, gets 910004.
            void Check(bool passed, string message)
            {
                checks++;
                if (!passed) throw new InvalidOperationException(message);
            }

            GameObject Piece(PieceKind kind, int mask, Vector3 position,
                             bool preview = false)
            {
                GameObject created = PieceVisuals.Create(
                    new BuildPiece
                    {
                        Id = 910000 + checks,
                        Spec = new PieceSpec(default, kind, 0,
                            BuildMaterial.Wood, mask, false),
                    }, position, preview, true);
                // Parenting to fixture lets the final DestroyImmediate remove every piece.
                created.transform.SetParent(fixture.transform, true);
                return created;
            }

            try
            {
                float sampleOffset = 2.56f;
                var sample = origin + new Vector3(sampleOffset, 1.92f, 2f);
                var solidWall = Piece(PieceKind.Wall,
                    BuildRules.FullMask(PieceKind.Wall), origin);
                Physics.SyncTransforms();
                Check(AlpineWindShelter.IsSheltered(sample, Vector3.forward),
                      "An upwind wall must block the cold wind");
                Check(!AlpineWindShelter.IsSheltered(sample, Vector3.back),
                      "A downwind wall must leave the Scout exposed");
                Check(!AlpineWindShelter.IsSheltered(
                          sample + Vector3.forward * 5.12f,
                          Vector3.forward),
                      "Shelter must end outside the local wall's wind shadow");
                // The collider stays disabled, so the blueprint check below sees only the preview
                // piece at the same spot.
                solidWall.GetComponent<Collider>().enabled = false;
                Check(!AlpineWindShelter.IsSheltered(sample, Vector3.forward),
                      "Retired collision must stop providing shelter");
                Piece(PieceKind.Wall, BuildRules.FullMask(PieceKind.Wall),
                      origin, true);
                Physics.SyncTransforms();
                Check(!AlpineWindShelter.IsSheltered(sample, Vector3.forward),
                      "A blueprint must not provide shelter");

                var window = origin + Vector3.right * 15f;
                var windowSample = sample + Vector3.right * 15f;
                // Built with mask 495 instead of the full mask; the shifted sample must stay
                // exposed.
                Piece(PieceKind.Wall, 495, window);
                Physics.SyncTransforms();
                Check(!AlpineWindShelter.IsSheltered(windowSample, Vector3.forward),
                      "The cold wind must pass through an edited wall aperture");

                var door = Piece(PieceKind.Wall, 493,
                                 origin + Vector3.right * 30f)
                    .GetComponent<BuildDoor>();
                // Mask 493 must yield a BuildDoor; the door checks need its leaf collider.
                Check(door != null, "The wind fixture must have a native source door");
                Physics.SyncTransforms();
                // Sample lies 2 m forward of the leaf centre, so forward wind reaches it only past
                // the leaf.
                var doorSample = door.LeafCollider.bounds.center +
                                 Vector3.forward * 2f;
                Check(AlpineWindShelter.IsSheltered(doorSample, Vector3.forward),
                      "A closed door leaf must block the wind");
                door.ApplyState(true, 1, true);
                Physics.SyncTransforms();
                Check(!AlpineWindShelter.IsSheltered(doorSample, Vector3.forward),
                      "The cold wind must pass through the open door");

                var callbackObject = new GameObject("Private cold wind callback");
                callbackObject.transform.SetParent(fixture.transform, false);
                // The object is inactive before AddComponent, so Unity runs none of the zone's
                // callbacks. Only the fields set here and the direct ApplyStatus call act.
                callbackObject.SetActive(false);
                var zone = callbackObject.AddComponent<WindChillZone>();
                zone.statusType = cold;
                zone.statusApplicationPerSecond = .30f;
                zone.lightVolumeSampleThreshold_lower = -2f;
                zone.lightVolumeSampleThreshold_margin = .1f;
                zone.grabStaminaMultiplierDuringWind = 3f;
                zone.windPlayerFactor = 1f;
                var callbackWall = new GameObject("Private status test windbreak")
                {
                    layer = LayerMask.NameToLayer("Map"),
                };
                callbackWall.transform.SetParent(fixture.transform, false);
                // Small Map-layer box tagged as a Wall, 0.45 m behind the Scout's centre along
                // forward, giving IsSheltered an upwind wall for forward wind.
                callbackWall.transform.position = scout.Center -
                                                  Vector3.forward * .45f;
                callbackWall.AddComponent<BuildPieceTag>().Kind = PieceKind.Wall;
                callbackWall.AddComponent<BoxCollider>().size =
                    new Vector3(.20f, .35f, .05f);
                Physics.SyncTransforms();
                Check(AlpineWindShelter.IsSheltered(scout.Center, Vector3.forward),
                      "The native callback fixture must have an upwind wall");
                // Sets the zone's private wind direction by reflection so ApplyStatus evaluates
                // forward wind.
                AccessTools.Field(typeof(WindChillZone), "currentWindDirection")
                    .SetValue(zone, Vector3.forward);
                // Set to 2 first so the check can see ApplyStatus reset it to 1.
                climbing.climbingStamMinimumMultiplier = 2f;
                AccessTools.Method(typeof(WindChillZone), "ApplyStatus")
                    .Invoke(zone, new object[] { scout });
                Check(zone.windPlayerFactor == 0f &&
                      climbing.climbingStamMinimumMultiplier == 1f &&
                      statusStore.GetCurrentStatus(cold) == savedCold,
                      "The native sheltered cold callback must apply zero exposure");

                return string.Format("PASS Alpine wind shelter: {0} checks; actual wall, window and door " +
                       "collision and the native cold callback", checks);
            }
            finally
            {
                // Cold is written back only when it changed.
                climbing.climbingStamMinimumMultiplier = savedMultiplier;
                if (statusStore.GetCurrentStatus(cold) != savedCold)
                    statusStore.SetStatus(cold, savedCold, true);
                UnityEngine.Object.DestroyImmediate(fixture);
            }
        }
    }
}
