/*
 * Runs a one-at-a-time in-game check of the Reboot Card, which is spawned from the asset prefab
 * that carries a ScoutEffigy, and only in an offline batch-mode session with a local character.
 * The check covers the card's collider, item states, placement preview and revival through the
 * native effigy path. Start checks the environment, marks the result PENDING and drives Run
 * through Observe, which turns an exception thrown by Run into a FAIL result that Probe then
 * returns. Run counts each passed assertion and throws on the first failure, and its finally
 * restores the camera, death flag and position and destroys what it created. The shared
 * suppression flag is raised only around FinishConstruction, so the Harmony prefix skips the
 * Revives counter during that call.
 */
#nullable disable
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static class LabRebootCardCheck
    {
        /// <summary>
        /// Null until started, "PENDING" while a run is active, then a PASS or FAIL line; Start
        /// refuses while it reads "PENDING".
        /// </summary>
        static string _result;
        /// <summary>
        /// Read by the SyntheticAchievement prefix; set true only for the FinishConstruction call
        /// inside Run.
        /// </summary>
        static bool _suppressSyntheticAchievement;

        /// <summary>
        /// Returns as soon as the coroutine is started on owner, so callers poll Probe for the
        /// outcome.
        /// </summary>
        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            if (!Application.isBatchMode || !PhotonNetwork.OfflineMode || Character.localCharacter == null
                || _result == "PENDING")
                throw new InvalidOperationException("Use the private offline graphics lab");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run()));
            return "STARTED native Reboot Card check";
        }

        /// <summary>
        /// Gives a FAIL line when Start has never been called.
        /// </summary>
        internal static string Probe()
        {
            return _result ?? "FAIL Reboot Card check was not started";
        }

        /// <summary>
        /// Steps the inner enumerator by hand because C# does not allow a yield return inside a try
        /// that has a catch. Only MoveNext is wrapped, so an exception ends the run as a FAIL
        /// result. Disposing the inner iterator runs Run's pending finally when this wrapper is
        /// disposed before Run completes.
        /// </summary>
        static IEnumerator Observe(IEnumerator run)
        {
            try
            {
                while (true)
                {
                    try { if (!run.MoveNext()) yield break; }
                    catch (Exception exception) { _result = "FAIL Reboot Card: " + exception; yield break; }
                    // Passes Run's yielded value (null, one frame) on to Unity unchanged.
                    yield return run.Current;
                }
            }
            finally { (run as IDisposable)?.Dispose(); }
        }

        static IEnumerator Run()
        {
            // checks counts passed assertions, and rays counts probe rays. hits counts rays
            // striking the card hull, and oldOnlyHits counts rays striking only the old effigy
            // mesh; all four appear in the PASS line.
            int checks = 0, rays = 0, hits = 0, oldOnlyHits = 0;
            // Single throws unless exactly one Item outside any valid scene has a ScoutEffigy;
            // that prefab is both the spawn source and the reference for placement values.
            Item source = Resources.FindObjectsOfTypeAll<Item>().Single(i =>
                !i.gameObject.scene.IsValid() && i.GetComponent<ScoutEffigy>() != null);
            ScoutEffigy sourceEffigy = source.GetComponent<ScoutEffigy>();
            Character local = Character.localCharacter;
            Vector3 returnPosition = local.Center;
            Transform camera = MainCamera.instance.transform;
            // Saved so the finally can undo the downward camera pose set for targeting.
            Pose cameraPose = new Pose(camera.position, camera.rotation);
            GameObject cardObject = null, floor = null, oracle = null;
            bool returnStarted = false;
            // Used below to force the card into the Held, Inactive and Ground states.
            var stateMethod = AccessTools.Method(typeof(Item), "SetState");
            // Taken before anything spawns and compared after revival, to prove the card created
            // no van.
            int vansBefore = UnityEngine.Object.FindObjectsByType<RebootVanPresentation>(FindObjectsSortMode.None).Length;
            try
            {
                // The floor, camera pose and expected warp target are all derived from this point.
                Vector3 testPosition = new Vector3(980f, 2571f, 920f);
                cardObject = PhotonNetwork.Instantiate("0_Items/" + source.name, testPosition,
                    Quaternion.identity);
                Item card = cardObject.GetComponent<Item>();
                ScoutEffigy effigy = cardObject.GetComponent<ScoutEffigy>();
                RebootCardPresentation cardPresentation = cardObject.GetComponent<RebootCardPresentation>();
                // One frame plus SyncTransforms lets the new object settle before collider checks
                // and raycasts.
                yield return null;
                Physics.SyncTransforms();

                checks++;
                // The card must render through the presentation's surface and expose exactly one
                // collider.
                if (cardPresentation == null || card.mainRenderer != cardPresentation.Surface ||
                    card.colliders.Length != 1)
                    throw new InvalidOperationException("Card presentation or pickup center was not registered");
                var collider = card.colliders[0] as MeshCollider;
                checks++;
                // The hull must be convex with exactly 80 triangles (triangle index count divided
                // by 3).
                if (collider == null || !collider.convex ||
                    collider.sharedMesh.triangles.Length / 3 != 80)
                    throw new InvalidOperationException("Card does not use its source-fitted convex hull");
                checks++;
                // Every other collider in the hierarchy, inactive children included, must be
                // disabled.
                if (!cardObject.GetComponentsInChildren<Collider>(true).All(c => c == collider ||
                    !c.enabled))
                    throw new InvalidOperationException("An old effigy collider remains active");
                checks++;
                if (!Item.TryGetItemFromCollider(collider, out Item pickupByCollider) || pickupByCollider != card)
                    throw new InvalidOperationException("Card pickup lookup still points to old geometry");
                checks++;
                if (effigy.maxConstructDistance != sourceEffigy.maxConstructDistance ||
                    effigy.maxPreviewDistance != sourceEffigy.maxPreviewDistance ||
                    effigy.maxConstructVerticalAngle != sourceEffigy.maxConstructVerticalAngle ||
                    effigy.angleToNormal != sourceEffigy.angleToNormal)
                    throw new InvalidOperationException("Native effigy placement rules changed");

                // Rebuilds the source prefab's first mesh collider on a standalone object, at the
                // same offset from the spawned card and with its world scale. This lets the old
                // and new shapes be raycast side by side.
                MeshCollider originalCollider = sourceEffigy.GetComponentsInChildren<MeshCollider>(true).First();
                oracle = new GameObject("Private original effigy collision oracle");
                oracle.transform.SetPositionAndRotation(cardObject.transform.TransformPoint(
                    source.transform.InverseTransformPoint(originalCollider.transform.position)),
                    originalCollider.transform.rotation);
                oracle.transform.localScale = originalCollider.transform.lossyScale;
                var oldOnly = oracle.AddComponent<MeshCollider>();
                oldOnly.sharedMesh = originalCollider.sharedMesh;
                Physics.SyncTransforms();
                // The combined bounds let the ray grid span either shape.
                Bounds bounds = oldOnly.bounds;
                bounds.Encapsulate(collider.bounds);
                Vector3[] directions = { Vector3.down, Vector3.forward, Vector3.right };
                // Casts a 17×17 grid along each of three axes, 867 rays in total. Each ray starts
                // 2 units behind the bounds center, and u from 0 to 16 moves its offset from
                // -width to +width in steps of width/8.
                foreach (Vector3 direction in directions)
                for (int u = 0; u < 17; u++)
                for (int v = 0; v < 17; v++)
                {
                    Vector3 right = direction == Vector3.down ? Vector3.right : Vector3.up;
                    Vector3 up = Vector3.Cross(direction, right);
                    float width = Vector3.Scale(bounds.extents, right).magnitude;
                    float height = Vector3.Scale(bounds.extents, up).magnitude;
                    var ray = new Ray(bounds.center - direction * 2f +
                        right * ((u / 16f - .5f) * width * 2f) +
                        up * ((v / 16f - .5f) * height * 2f), direction);
                    // With a length of 4, each ray reaches 2 units past the center.
                    bool hullHit = collider.Raycast(ray, out _, 4f);
                    bool controlHit = oldOnly.Raycast(ray, out _, 4f);
                    rays++;
                    if (hullHit) hits++;
                    if (controlHit && !hullHit) oldOnlyHits++;
                }
                checks++;
                // Passes only if the hull is hit at least once and more than 10 rays hit the old
                // mesh while missing the hull.
                if (hits == 0 || oldOnlyHits <= 10)
                    throw new InvalidOperationException("Card probes did not distinguish its small surface from the old effigy volume");
                // Disabled so the oracle takes no part in the later physics queries.
                oldOnly.enabled = false;
                ChestValidationCapture.Run(cardPresentation.Surface.gameObject, "Reboot-Card", new Vector3(.2f, .1f, -1f));

                // Held by the local character, the card must be non-interactible. Inactive must
                // disable its collider, and Ground must re-enable it with a non-kinematic,
                // gravity-driven rigidbody.
                stateMethod.Invoke(card, new object[] { ItemState.Held, local });
                checks++;
                if (card.IsInteractible(local)) throw new InvalidOperationException("Held card stayed pickable");
                stateMethod.Invoke(card, new object[] { ItemState.Inactive, null });
                checks++;
                if (collider.enabled) throw new InvalidOperationException("Stowed card still collides");
                stateMethod.Invoke(card, new object[] { ItemState.Ground, null });
                checks++;
                if (!collider.enabled || card.rig.isKinematic || !card.rig.useGravity)
                    throw new InvalidOperationException("Dropped card lost ordinary native physics");

                // A 5×0.2×5 cube on the "Map" layer one unit below the card, with the camera one
                // unit above at 90° pitch looking down, gives the native targeting a surface to
                // hit.
                floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                floor.layer = LayerMask.NameToLayer("Map");
                floor.transform.position = testPosition + Vector3.down;
                floor.transform.localScale = new Vector3(5f, .2f, 5f);
                Physics.SyncTransforms();
                camera.SetPositionAndRotation(testPosition + Vector3.up, Quaternion.Euler(90f, 0f, 0f));

                effigy.TryUpdatePreview();
                checks++;
                if (effigy.currentPreview == null || effigy.currentPreview.GetComponent<RebootCardPreview>() == null)
                    throw new InvalidOperationException("Native placement preview did not use the card geometry");
                checks++;
                // Every preview collider, inactive ones included, must be disabled.
                if (!effigy.currentPreview.GetComponentsInChildren<Collider>(true).All(c => !c.enabled))
                    throw new InvalidOperationException("An invisible effigy preview collider remains");
                // Both SetValid states are checked for opposite activation of the valid and
                // invalid objects.
                effigy.currentPreview.SetValid(true);
                checks++;
                if (!effigy.currentPreview.enableIfValid.activeSelf ||
                    effigy.currentPreview.enableIfInvalid.activeSelf)
                    throw new InvalidOperationException("Native valid preview feedback changed");
                effigy.currentPreview.SetValid(false);
                checks++;
                if (effigy.currentPreview.enableIfValid.activeSelf ||
                    !effigy.currentPreview.enableIfInvalid.activeSelf)
                    throw new InvalidOperationException("Native invalid preview feedback changed");
                effigy.TryUpdatePreview();

                effigy.StartConstruction();
                // Private Constructable fields, read by reflection, must show the test floor as
                // the chosen hit and construction under way.
                RaycastHit targetHit = (RaycastHit)AccessTools.Field(typeof(Constructable), "currentConstructHit")
                    .GetValue(effigy);
                checks++;
                if (targetHit.collider != floor.GetComponent<Collider>())
                    throw new InvalidOperationException("Native card targeting did not select the real test floor");
                checks++;
                if ((bool)AccessTools.Field(typeof(Constructable), "constructing").GetValue(effigy) != true)
                    throw new InvalidOperationException("Native effigy construction did not start");
                // The character is marked dead around FinishConstruction, and the inner finally
                // clears both flags even if the call throws. returnStarted then tells the outer
                // finally that a revival warp may be under way.
                local.data.dead = true;
                _suppressSyntheticAchievement = true;
                try
                {
                    checks++;
                    if (effigy.FinishConstruction() != null)
                        throw new InvalidOperationException("Effigy started constructing a new world object");
                    returnStarted = true;
                }
                finally
                {
                    _suppressSyntheticAchievement = false;
                    local.data.dead = false;
                }

                // The revival target must be the floor hit point plus one unit up, within 0.001.
                Vector3 warpTarget = (Vector3)AccessTools.Field(typeof(Character), "_lastWarpTarget")
                    .GetValue(local);
                checks++;
                if (Vector3.Distance(warpTarget, targetHit.point + Vector3.up) >= .001f)
                    throw new InvalidOperationException("Native effigy revival moved to a van height instead of its original ground-height target");
                // Real time bounds the wait at 10 seconds whatever Time.timeScale is. After it,
                // the character must be alive, not warping and without a RebootGlide.
                float alivePatience = Time.realtimeSinceStartup + 10f;
                do yield return null;
                while (local.warping && Time.realtimeSinceStartup < alivePatience);
                checks++;
                if (local.warping || local.data.dead || local.GetComponent<RebootGlide>() != null)
                    throw new InvalidOperationException("Native effigy revival failed or added an automatic glider");
                int vansAfter = UnityEngine.Object.FindObjectsByType<RebootVanPresentation>(FindObjectsSortMode.None).Length;
                checks++;
                if (vansAfter != vansBefore)
                    throw new InvalidOperationException("Portable card created a van");

                // Warps back to the center recorded at the start; returnStarted is cleared once
                // this completes, so the finally does not warp again.
                local.photonView.RPC("WarpPlayerRPC", RpcTarget.All, returnPosition, false);
                float patience = Time.realtimeSinceStartup + 10f;
                do yield return null;
                while (local.warping && Time.realtimeSinceStartup < patience);
                checks++;
                if (local.warping) throw new InvalidOperationException("Private revival test did not restore the character");
                returnStarted = false;
                _result = "PASS native Reboot Card: " + checks + " checks, " + rays + " rays, " + hits +
                    " source hits, " + oldOnlyHits + " old-only misses; original body/textures and matching hull, held/stow/drop, card placement preview and native valid/invalid feedback, real ScoutEffigy.FinishConstruction ground-height revival, no van or automatic glider. Native PEAK targeting/cast/teammate selection retained; synthetic achievement suppressed only in this private test.";
            }
            finally
            {
                // Runs on pass, failure or disposal. It warps back only when a revival happened,
                // the return did not finish and no warp is in progress; the card is destroyed
                // through Photon and the helpers locally.
                _suppressSyntheticAchievement = false;
                local.data.dead = false;
                camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
                if (returnStarted && !local.warping)
                    local.photonView.RPC("WarpPlayerRPC", RpcTarget.All, returnPosition, false);
                if (cardObject != null) PhotonNetwork.Destroy(cardObject);
                if (floor != null) UnityEngine.Object.Destroy(floor);
                if (oracle != null) UnityEngine.Object.Destroy(oracle);
            }
        }

        /// <summary>
        /// Returning false skips AddToRunBasedInt. This happens only when the flag is set, the
        /// session is batch-mode and offline, and the type is Revives; every other call runs
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.AddToRunBasedInt))]
        static class SyntheticAchievement
        {
            static bool Prefix(RUNBASEDVALUETYPE type)
            {
                return !_suppressSyntheticAchievement || !Application.isBatchMode ||
                    !PhotonNetwork.OfflineMode || type != RUNBASEDVALUETYPE.Revives;
            }
        }
    }
}
