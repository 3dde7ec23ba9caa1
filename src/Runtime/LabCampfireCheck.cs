/*
 * Runs an in-game check, only on the private offline island, that a spawned native campfire prefab
 * carries a replacement presentation whose single mesh collider stands in for the old colliders
 * while native light, cook and extinguish behaviour stays intact. Start marks the result PENDING
 * and launches Run wrapped in Observe, which turns any thrown requirement into a FAIL result, and
 * Probe returns the latest result string. Run clones the prefab's original colliders into a
 * separate reference tree, spawns the prefab, sweeps ray grids along three axes to tell new
 * geometry from old, then drives real RPCs and cooking before its finally block cleans up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime;

// Proves the native prefab owns a distinct visible shell and mesh collider while
// its physical campfire, light, cooking, and extinguish paths still work.
internal static class LabCampfireCheck
{
    /// <summary>
    /// Null before any start, "PENDING" while a run is in progress, then a PASS or FAIL string.
    /// </summary>
    private static string _result;

    internal static string Start(MonoBehaviour owner)
    {
        LabAudioSilence.Validate();
        // Refuses a second start while one is still PENDING, as well as any start outside offline
        // mode or without a local character.
        if (Character.localCharacter == null || !PhotonNetwork.OfflineMode || _result == "PENDING") throw new InvalidOperationException("Use the private offline island");
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run()));
        return "STARTED native Cozy Campfire check";
    }

    internal static string Probe() => _result ?? "FAIL campfire check was not started";

    /// <summary>
    /// Steps the inner enumerator by hand because a yield cannot sit inside a try that has a catch;
    /// a thrown requirement becomes the FAIL result and ends the coroutine.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        try
        {
            while (true)
            {
                bool moved;
                try
                {
                    moved = run.MoveNext();
                }
                catch (Exception e)
                {
                    _result = "FAIL Cozy Campfire: " + e.Message;
                    moved = false;
                }
                if (!moved) yield break;
                yield return run.Current;
            }
        }
        finally
        {
            (run as IDisposable)?.Dispose();
        }
    }

    private static IEnumerator Run()
    {
        var checks = 0;
        // Each call counts toward the total in the PASS text; the first false condition throws,
        // and Observe turns its message into the result.
        void Require(bool ok, string message)
        {
            checks++;
            if (!ok) throw new InvalidOperationException(message);
        }
        var countedNativeRays = 0;
        var countedSourceHits = 0;
        var countedOldOnlyMisses = 0;
        // Prefab assets have no valid scene, so this keeps only asset Campfires; Single throws,
        // and so fails the check, unless exactly one is named "Campfire".
        var natives = Resources.FindObjectsOfTypeAll<Campfire>().Where(c => !c.gameObject.scene.IsValid()).ToArray();
        var prefab = natives.Single(c => c.name == "Campfire");
        Require(prefab.GetComponent<PhotonView>().ViewID == 0, "Campfire fixture must use the native prefab");

        // The original prefab colliders are copied into an entirely separate
        // reference tree that is never part of the spawned replacement.
        GameObject spawned = null, referenceRoot = null, food = null;
        var localPlayer = Character.localCharacter;
        // Restored after cooking and again in the finally block, so the player's held item
        // survives a failure.
        var previousItem = localPlayer.data.currentItem;
        try
        {
            // One fixed world point is shared by the reference tree, the spawned campfire and the
            // food.
            var referenceCenter = new Vector3(956f, 2570f, 927f);
            referenceRoot = new GameObject("Private original campfire interaction surfaces");
            referenceRoot.transform.position = referenceCenter;
            // Giving the root the prefab's scale lets each clone's local scale be the child's
            // scale divided by the root's, which rebuilds the world scale.
            referenceRoot.transform.localScale = prefab.transform.lossyScale;
            Collider CloneCollider(Collider c)
            {
                var go = new GameObject(c.name);
                go.transform.SetParent(referenceRoot.transform, false);
                go.transform.localPosition = prefab.transform.InverseTransformPoint(c.transform.position);
                go.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * c.transform.rotation;
                var scale = c.transform.lossyScale; var root = prefab.transform.lossyScale;
                // For example, a child with lossy scale (2,4,2) under a root of (2,2,2) gets local
                // scale (1,2,1), which the root turns back into (2,4,2).
                go.transform.localScale = new Vector3(scale.x / root.x, scale.y / root.y, scale.z / root.z);
                Collider clone;
                if (c is MeshCollider source)
                {
                    var copy = go.AddComponent<MeshCollider>();
                    copy.sharedMesh = source.sharedMesh; copy.convex = source.convex; clone = copy;
                }
                else if (c is SphereCollider sphere)
                {
                    var copy = go.AddComponent<SphereCollider>();
                    copy.center = sphere.center; copy.radius = sphere.radius; clone = copy;
                }
                else throw new InvalidOperationException("Unaccounted native campfire collider: " + c.GetType().Name);
                clone.isTrigger = c.isTrigger; return clone;
            }
            var nativeColliders = prefab.GetComponentsInChildren<Collider>(true).Select(CloneCollider).ToArray();

            spawned = UnityEngine.Object.Instantiate(prefab.gameObject, referenceCenter, Quaternion.identity);
            spawned.SetActive(true);
            // Waits one frame after activation before reading the presentation components.
            yield return null;
            var native = spawned.GetComponent<Campfire>();
            var presentation = spawned.GetComponent<CozyCampfirePresentation>();
            Require(presentation != null && native.Center() == presentation.Surface.bounds.center, "Campfire interaction still uses hidden native geometry");
            Require(PhotonNetwork.AllocateViewID(spawned.GetComponent<PhotonView>()), "Campfire native RPC registration failed");
            // The spawned campfire must hold exactly one collider, and its mesh must be the one
            // drawn by the visible surface.
            Require(spawned.GetComponentsInChildren<Collider>(true).Length == 1 &&
                presentation.Body.sharedMesh == presentation.Surface.GetComponent<MeshFilter>().sharedMesh,
                "Old campfire physical or CookRadius interaction collider remains");
            Require(spawned.GetComponentsInChildren<StatusEmitter>(true).Length ==
                prefab.GetComponentsInChildren<StatusEmitter>(true).Length &&
                native.moraleBoostRadius == prefab.moraleBoostRadius && native.burnsFor == prefab.burnsFor && native.cookTime == prefab.cookTime, "Native gameplay areas or timing changed");
            // SyncTransforms makes the clones' bounds reflect the transforms set this frame; the
            // sweep volume is the union of the new body and every old collider.
            Physics.SyncTransforms(); var bounds = presentation.Body.bounds; foreach (var o in nativeColliders) bounds.Encapsulate(o.bounds);
            static Vector3 Abs(Vector3 value) => new(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
            // Vertical, wide-X, and wide-Z passes separate old and new meshes by axes.
            foreach (var axis in new[] { Vector3.up, Vector3.right, Vector3.forward })
            {
                // Each pass builds a 21 by 21 grid of rays across the two axes perpendicular to
                // the sweep axis.
                var side = axis == Vector3.up ? Vector3.right : Vector3.up;
                var across = Vector3.Cross(axis, side); const int rays = 20;
                var along = Vector3.Dot(bounds.size, Abs(side)); var depth = Vector3.Dot(bounds.size, Abs(across));
                for (var x = 0; x <= rays; x++) for (var z = 0; z <= rays; z++)
                {
                    // Rays start 5 units past the centre and point back along the axis, with a
                    // reach of 10; the offsets run from -0.5 to +0.5 of the extent, so x = 0 lands
                    // at the left edge and x = 20 at the right.
                    var ray = new Ray(bounds.center + axis * 5f + side * along * (x / (float)rays - 0.5f) + across * depth * (z / (float)rays - 0.5f), -axis);
                    countedNativeRays++;
                    // Rays that hit the new body are counted and skip the old-geometry test.
                    if (presentation.Body.Raycast(ray, out _, 10f)) { countedSourceHits++; continue; }
                    if (nativeColliders.Any(c => c.Raycast(ray, out _, 10f)))
                    {
                        countedOldOnlyMisses++;
                        // Where only old geometry would be hit, a world raycast that includes
                        // triggers must not reach any collider owned by this campfire.
                        Require(!Physics.RaycastAll(ray, 10f, HelperFunctions.AllPhysical, QueryTriggerInteraction.Collide)
                            .Any(h => h.collider.GetComponentInParent<Campfire>() == native),
                            "Empty old campfire or cooking bubble still selects the replacement");
                    }
                }
            }
            // Both a new hit and an old-only miss must occur, otherwise the sweep proved nothing.
            Require(countedSourceHits > 0 && countedOldOnlyMisses > 0, "Campfire sweep did not distinguish old and new geometry");
            referenceRoot.SetActive(false);
            ChestValidationCapture.Run(presentation.Surface.gameObject, "Cozy-Campfire-off");
            var character = localPlayer;
            Require(native.IsInteractible(character) && !native.Lit, "Unlit campfire is no longer interactable");
            // Lights the fire through the real RPC path, sent to all clients with the arguments
            // false and 0f.
            spawned.GetComponent<PhotonView>().RPC(nameof(Campfire.Light_Rpc), RpcTarget.All, false, 0f);
            yield return null;
            Require(native.Lit && native.fireParticles.isPlaying && native.smokeParticlesLit.isPlaying, "Native campfire light RPC no longer works");
            // First throws, and so fails the check, if no Marshmallow asset exists.
            var meat = Resources.FindObjectsOfTypeAll<Item>().First(i => !i.gameObject.scene.IsValid() && i.name == "Marshmallow");
            food = PhotonNetwork.Instantiate("0_Items/" + meat.name, referenceCenter + Vector3.up * 3f, Quaternion.identity);
            yield return null;
            var cookable = food.GetComponent<Item>();
            // SetState is non-public, so reflection is used to mark the item as held by the
            // character.
            AccessTools.Method(typeof(Item), "SetState").Invoke(cookable, new object[] { ItemState.Held, character });
            character.data.currentItem = cookable;
            // Sets the cooking level to 1 so that one finished cook cast can be seen as the step
            // to 2.
            cookable.GetData<IntItemData>(DataEntryKey.Cooking).Value = 1;
            Require(native.IsInteractible(character), "Lit campfire rejected native cookable food");
            native.Interact(character);
            native.Interact_CastFinished(character);
            Require(cookable.GetData<IntItemData>(DataEntryKey.Cooking).Value == 2, "Native cooking did not finish through the replacement");
            native.CancelCast(character);
            character.data.currentItem = previousItem;
            // Keeps the lit mesh so the check can confirm that extinguishing swaps it.
            var replacement = presentation.Body.sharedMesh;
            spawned.GetComponent<PhotonView>().RPC(nameof(Campfire.Extinguish_Rpc), RpcTarget.All);
            yield return null;
            Require(native.state == Campfire.FireState.Spent && !native.IsInteractible(character) &&
                !native.fireParticles.isPlaying, "Native spent campfire behavior changed");
            // The spent mesh must differ from the lit one, match the visible surface, and stand
            // less than 0.6 units tall.
            Require(presentation.Body.sharedMesh != replacement &&
                presentation.Body.sharedMesh == presentation.Surface.GetComponent<MeshFilter>().sharedMesh &&
                presentation.Body.bounds.size.y < 0.6f,
                "Spent campfire did not replace both visible wood and its physical surface");
            ChestValidationCapture.Run(presentation.Surface.gameObject, "Cozy-Campfire-spent");
            // Every other asset Campfire, such as a kiln or stovetop, must lack the presentation
            // component.
            Require(natives.Where(c => c.name != "Campfire").All(c => c.GetComponent<CozyCampfirePresentation>() == null), "A kiln or portable stovetop was replaced");
            _result = $"PASS native Cozy Campfire: {checks} checks, {countedNativeRays} rays, {countedSourceHits} source hits, {countedOldOnlyMisses} old-only misses; "
                + "CookRadius selection removed, native gameplay radii/timing retained, source pile/spent meshes and matched triangle collision, "
                + "real light/cook/extinguish RPCs; kiln/stove excluded.";
        }
        finally
        {
            // Runs whether the check passed or threw, destroying the networked food through Photon
            // and the local objects through Unity.
            localPlayer.data.currentItem = previousItem;
            if (food != null) PhotonNetwork.Destroy(food);
            if (spawned != null) UnityEngine.Object.Destroy(spawned);
            if (referenceRoot != null) UnityEngine.Object.Destroy(referenceRoot);
        }
    }
}
