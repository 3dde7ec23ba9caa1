/*
 * Swaps the held remedy item's look and collider for a canister mesh when the item is set up. A
 * Harmony postfix on AddPhysics places the canister over the native renderer's bounds and builds a
 * collider from a separate collision mesh. It then hides the native renderer and refits the hand
 * markers around the canister. A postfix on Awake points the item's mainRenderer at the canister
 * when this component is present. Prepare caches the collision mesh once in a static field.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    // Replaces the native remedy item's held mesh and collider with the
    // converted Med Mist canister.
    internal sealed class MedMistPresentation : MonoBehaviour
    {
        internal const string Canister = "MedMist_SM", Collision = "MedMist_Collision", RemedyPrefab = "HealingPuffShroom";
        private const float CanisterScale = 1.2f;
        private static Mesh _mesh;
        private Renderer _renderer;

        internal static void Prepare()
        {
            if (_mesh != null) return;
            GameObject source = ChestModelPool.Prepare(Canister);
            // Returns without caching when either asset is missing, so a later call retries.
            if (source == null || !FortniteModelLoader.TryData(Collision, out SourceModel model)) return;
            Mesh mesh = FortniteModelLoader.MakeMesh(model, Vector3.zero, 0, false);
            source.GetComponent<ImportedModelLifetime>().Owned.Add(mesh);
            // Bakes convex physics data for the collision mesh up front rather than when a
            // collider first uses it.
            Physics.BakeMesh(mesh.GetEntityId(), true);
            _mesh = mesh;
        }

        // Move both hand markers just outside the canister's sides and shift the
        // held position by the average change so the grip stays centered.
        private static void FitNativeGrip(Item item, Transform canister, Bounds bounds)
        {
            Vector3 WristAtCanister(Transform wrist, MeshRenderer marker, float side)
            {
                Vector3 markerCenter = marker.transform.TransformPoint(marker.localBounds.center);
                // Target just outside the canister side, slightly below and behind its center.
                Vector3 localTarget = bounds.center + new Vector3(side * (bounds.extents.x + 0.025f), -0.025f, -0.015f);
                Vector3 target = canister.TransformPoint(localTarget);
                // Moves the wrist by the world offset from its marker's centre to the target. The
                // offset is converted into item space, because Find returns direct children of the
                // item.
                return wrist.localPosition + item.transform.InverseTransformVector(target - markerCenter);
            }
            Transform recognizedLeft = item.transform.Find("Hand_L"), recognizedRight = item.transform.Find("Hand_R");
            MeshRenderer leftMarker = recognizedLeft != null ? recognizedLeft.GetComponentInChildren<MeshRenderer>(true) : null;
            MeshRenderer rightMarker = recognizedRight != null ? recognizedRight.GetComponentInChildren<MeshRenderer>(true) : null;
            if (leftMarker == null || rightMarker == null) return;
            Vector3 left = WristAtCanister(recognizedLeft, leftMarker, -1);
            Vector3 right = WristAtCanister(recognizedRight, rightMarker, 1);
            // Moves the held position against the average wrist shift. If both wrists move +0.03
            // in z, defaultPos drops 0.03 in z. Opposite sideways moves cancel and leave it
            // unchanged.
            item.defaultPos -= (left + right - recognizedLeft.localPosition - recognizedRight.localPosition) * 0.5f;
            // Native arm IK leaves both wrists about this much below the holdable
            // origin. Lift only the prop by the same amount; hands keep native pose.
            item.defaultPos.y += 0.06f;
            recognizedLeft.localPosition = left;
            recognizedRight.localPosition = right;
        }

        [HarmonyPatch(typeof(Item), "AddPhysics")]
        private static class Install
        {
            private static void Postfix(Item __instance)
            {
                // Only item ID 90 that also carries a ShelfShroom component qualifies, and only
                // when it has exactly one MeshCollider.
                if (__instance.itemID != 90 || !__instance.TryGetComponent(out ShelfShroom native)) return;
                if (__instance.colliders?.Length != 1 || !(__instance.colliders[0] is MeshCollider)) return;
                var original = (MeshCollider)__instance.colliders[0];
                var renderer = original.GetComponent<MeshRenderer>();
                if (renderer == null) return;
                GameObject canister = null;
                try
                {
                    Prepare();
                    if (_mesh == null || !ChestModelPool.TryInstantiateTool(Canister, __instance.transform, out canister)) return;
                    // The native renderer's bounds centre, expressed in item space.
                    Vector3 center = __instance.transform.InverseTransformPoint(renderer.transform.TransformPoint(renderer.localBounds.center));
                    canister.transform.localScale *= CanisterScale;
                    // Offsets the canister so its scaled mesh-bounds centre lands on that point.
                    // For a mesh centre at y 0.1 with scale 1.2 and no rotation, the canister sits
                    // 0.12 below the native centre.
                    canister.transform.localPosition = center - canister.transform.localRotation * Vector3.Scale(_mesh.bounds.center, canister.transform.localScale);
                    MeshCollider collider = SourceItemCollider.Create(canister, _mesh, original);
                    __instance.gameObject.AddComponent<MedMistPresentation>()._renderer = canister.GetComponent<MeshRenderer>();
                    renderer.forceRenderingOff = true;
                    SourceItemCollider.Replace(__instance, original, collider);
                    FitNativeGrip(__instance, canister.transform, _mesh.bounds);
                }
                catch (Exception e)
                {
                    // Removes the partly placed canister if any step throws.
                    if (canister != null) Destroy(canister);
                    Debug.LogWarning("Original Med Mist Grenade unavailable: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Item), "Awake")]
        private static class PickupCenter
        {
            // Point the item's main renderer at the converted canister when present.
            private static void Postfix(Item __instance)
            {
                if (__instance.TryGetComponent(out MedMistPresentation presentation))
                    __instance.mainRenderer = presentation._renderer;
            }
        }
    }
}
