/*
 * Replaces the look and collider of any item that carries a RescueHook with imported grappler body
 * and plunger models, and swaps the hook's stock shot and impact sounds for named cues. A Harmony
 * postfix on Item.AddPhysics calls Attach, which builds the shared static meshes once through
 * Prepare, clones both models, aligns the body's muzzle with the hook's fire point and its grip
 * with the right hand, and adds this component. Each LateUpdate then shows the separate projectile
 * while the line is out and flips the body and collider between the full mesh and the mesh without
 * the mounted plunger. The sound prefixes blank a stock SFX array only when a cue really played,
 * and the finalizers put it back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal sealed class GrapplerPresentation : MonoBehaviour
    {
        internal const string Body = "SK_Grappling_Hook";
        internal const string Plunger = "SM_Grappling_Hook_Projectile_Final";

        // Matches the restored third-person proportions of the original tool.
        private const float GrapplerScale = 1.2f;
        /// <summary>
        /// Also multiplies the plunger mesh's minimum x bound into _plungerTail, so the rope end
        /// follows the scaled model.
        /// </summary>
        private const float ProjectileScale = 1.8000001f;

        /// <summary>
        /// Stays null until Prepare completes and acts as its done flag. It is assigned last, so a
        /// Prepare that returns early or throws runs again on the next Attach.
        /// </summary>
        private static Mesh _bodyMesh;
        /// <summary>
        /// Clone of the body mesh with the mounted plunger's triangles dropped, shown while the
        /// projectile is out.
        /// </summary>
        private static Mesh _unloadedMesh;
        /// <summary>
        /// Collision mesh holding only the vertices the unloaded triangles use, packed into one
        /// submesh.
        /// </summary>
        private static Mesh _unloadedHull;
        /// <summary>
        /// Muzzle and grip positions in the body model's unscaled root space, both derived from its
        /// Handle bone.
        /// </summary>
        private static Vector3 _muzzle;
        private static Vector3 _grip;
        /// <summary>
        /// Plunger's rear end along its local x axis after ProjectileScale, used to attach the rope
        /// to the projectile's tail.
        /// </summary>
        private static float _plungerTail;
        private RescueHook _hook;
        private MeshCollider _collider;
        private GameObject _projectile;
        internal Renderer Surface { get; private set; }
        internal Renderer ProjectileSurface { get; private set; }

        internal static void Prepare()
        {
            if (_bodyMesh != null)
            {
                return;
            }
            // Each call supplies a template object for one model; if either is missing, _bodyMesh
            // stays null and Attach gives up quietly.
            var bodyTool = ChestModelPool.Prepare(Body, null);
            var plungerTool = ChestModelPool.Prepare(Plunger, null);
            if (bodyTool == null || plungerTool == null)
            {
                return;
            }
            var renderer = bodyTool.GetComponent<SkinnedMeshRenderer>();
            var handle = Array.Find(renderer.bones, bone => bone.name == "Handle");
            _grip = bodyTool.transform.InverseTransformPoint(handle.position);
            // The muzzle is a fixed offset in the Handle bone's frame, converted to body-root
            // space so Attach can scale and rotate it with the body.
            _muzzle = bodyTool.transform.InverseTransformPoint(handle.TransformPoint(new Vector3(0.33404544f, 0.07636592f, -0.0023095156f)));
            _plungerTail = plungerTool.GetComponent<MeshFilter>().sharedMesh.bounds.min.x * ProjectileScale;
            var original = renderer.sharedMesh;
            // Anything other than exactly 662 removable vertices throws; the Install postfix
            // catches it and logs a warning, so the item keeps its stock look.
            if (!FortniteModelLoader.TryData(Body, out var source) || source.RemovableProjectileVertices?.Length != 662)
            {
                throw new InvalidOperationException("Original mounted plunger partition is missing");
            }
            BuildUnloaded(bodyTool.GetComponent<ImportedModelLifetime>(), original, source.RemovableProjectileVertices);
            // Pre-bakes the full body mesh as convex collision data before it is handed to a
            // MeshCollider.
            Physics.BakeMesh(original.GetEntityId(), true);
            _bodyMesh = original;
        }

        // These original ImportedModelLoader meshes are not shared with chest
        // fragments. Dropping the plunger's triangles from Unity's editable
        // submeshes gives the empty simulation slot directly; no runtime
        // scale/rotate/recentre pass or custom topology table is required.
        private static void BuildUnloaded(
            ImportedModelLifetime lifetime,
            Mesh source,
            int[] plunger)
        {
            // A triangle is dropped when its first index is in this set; its other two corners are
            // not checked.
            var removed = new HashSet<int>(plunger);
            var sourceVertices = source.vertices;
            var hullVertices = new List<Vector3>();
            var hullTriangles = new List<int>();
            // Maps source vertex indices to packed hull indices so each kept vertex is copied
            // once. Example: kept triangles (5,9,2) and (9,2,7) give hull vertices 5→0, 9→1, 2→2,
            // 7→3 and hull triangles 0,1,2,1,2,3.
            var remap = new Dictionary<int, int>();
            // Working on a clone leaves the source mesh whole for the loaded state. Both new
            // meshes go into the lifetime's Owned list.
            var unloaded = UnityEngine.Object.Instantiate(source);
            unloaded.name = "SK_Grappling_Hook unloaded";
            lifetime.Owned.Add(unloaded);
            for (var submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                var sourceTriangles = source.GetTriangles(submesh);
                var retained = new List<int>(sourceTriangles.Length);
                for (var i = 0; i < sourceTriangles.Length; i += 3)
                {
                    if (removed.Contains(sourceTriangles[i]))
                    {
                        continue;
                    }
                    for (var j = i; j < i + 3; j++)
                    {
                        var sourceIndex = sourceTriangles[j];
                        retained.Add(sourceIndex);
                        if (!remap.TryGetValue(sourceIndex, out var hullIndex))
                        {
                            hullIndex = hullVertices.Count;
                            hullVertices.Add(sourceVertices[sourceIndex]);
                            remap.Add(sourceIndex, hullIndex);
                        }
                        hullTriangles.Add(hullIndex);
                    }
                }
                unloaded.SetTriangles(retained, submesh, false);
            }
            var hull = new Mesh {name = "SK_Grappling_Hook unloaded collider"};
            lifetime.Owned.Add(hull);
            hull.SetVertices(hullVertices);
            hull.SetTriangles(hullTriangles, 0);
            Physics.BakeMesh(hull.GetEntityId(), true);
            unloaded.bounds = hull.bounds;
            _unloadedMesh = unloaded;
            _unloadedHull = hull;
        }

        /// <summary>
        /// Needs exactly one MeshCollider on the item plus the hook's claw, fire point and line;
        /// otherwise the item is left as it is.
        /// </summary>
        private static void Attach(Item item, RescueHook hook)
        {
            if (item.colliders?.Length != 1 ||
                item.colliders[0] is not MeshCollider source ||
                hook.claw == null || hook.firePoint == null || hook.line == null)
            {
                return;
            }
            Prepare();
            if (_bodyMesh == null)
            {
                return;
            }
            var sourceRenderer = source.GetComponent<Renderer>();
            var plungerOrigin = hook.claw.GetComponent<Renderer>();
            if (sourceRenderer == null || plungerOrigin == null)
            {
                return;
            }
            GameObject bodyObject = null;
            GameObject projectileObject = null;
            try
            {
                // If either clone fails, the throw reaches the catch below. That catch destroys
                // any half-made clone and rethrows to Install.
                if (!ChestModelPool.TryInstantiateTool(Body, item.transform, out bodyObject) ||
                    !ChestModelPool.TryInstantiateTool(Plunger, item.transform, out projectileObject))
                {
                    throw new InvalidOperationException("Could not clone both original Grappler models");
                }
                var local = item.transform.InverseTransformPoint(hook.firePoint.position);
                // Faces along the fire point's forward in item space, then turns 180° about y, so
                // the model's local +z points opposite the shot.
                var rotation = Quaternion.LookRotation(item.transform.InverseTransformDirection(hook.firePoint.forward), Vector3.up) * Quaternion.Euler(0, 180, 0);
                bodyObject.transform.localScale = Vector3.one * GrapplerScale;
                // Subtracts the rotated, scaled muzzle offset so the muzzle lands on the fire
                // point. Example: a muzzle at (0.3,0,0) sits 0.36 units from the body origin at
                // scale 1.2.
                bodyObject.transform.SetLocalPositionAndRotation(local - rotation * (_muzzle * GrapplerScale), rotation);
                FitRightGrip(item, hook, bodyObject.transform);
                var newCollider = SourceItemCollider.Create(bodyObject, _bodyMesh, source);
                // Hidden until LateUpdate sees the line enabled.
                projectileObject.SetActive(false);
                projectileObject.transform.localScale = Vector3.one * ProjectileScale;
                var presentation = item.gameObject.AddComponent<GrapplerPresentation>();
                presentation._hook = hook;
                presentation._collider = newCollider;
                presentation._projectile = projectileObject;
                presentation.Surface = bodyObject.GetComponent<Renderer>();
                presentation.ProjectileSurface = projectileObject.GetComponent<Renderer>();
                // The stock renderers are only forced off, not removed, and the claw stays as the
                // hook's moving anchor.
                sourceRenderer.forceRenderingOff = true;
                plungerOrigin.forceRenderingOff = true;
                SourceItemCollider.Replace(item, source, newCollider);
            }
            catch
            {
                if (bodyObject != null) Destroy(bodyObject);
                if (projectileObject != null) Destroy(projectileObject);
                throw;
            }
        }

        private static void FitRightGrip(Item item, RescueHook hook,
            Transform body)
        {
            var hand = item.transform.Find("Hand_R");
            if (hand == null)
            {
                return;
            }
            // Palm target is 0.075 units along the hand's local up from its position.
            var palm = hand.localPosition + hand.localRotation * (Vector3.up * 0.075f);
            // The grip point, nudged −0.02 along the model's x, is transformed through the body,
            // including its 1.2 scale.
            var current = item.transform.InverseTransformPoint(
                body.TransformPoint(_grip + new Vector3(-0.02f, 0, 0)));
            var correction = palm - current;
            body.localPosition += correction;
            // The shift moved the muzzle, so the fire point is put back on it.
            hook.firePoint.position = body.TransformPoint(_muzzle);
            // Lowers the held pose by three quarters of the vertical shift; a correction.y of 0.04
            // lowers defaultPos.y by 0.03.
            item.defaultPos.y -= correction.y * 0.75f;
        }

        private void LateUpdate()
        {
            // Despite the name, true means the plunger is out on the line: the projectile shows
            // and the body uses the mesh without the mounted plunger.
            var loaded = _hook != null && _hook.line.enabled && Surface.enabled;
            if (loaded)
            {
                var claw = _hook.claw.transform;
                // Sits 0.288 units behind the claw. The −90° turn about y maps the plunger's local
                // +x onto claw.forward, the axis _plungerTail is measured on.
                _projectile.transform.SetPositionAndRotation(claw.position - claw.forward * 0.28800002f, Quaternion.LookRotation(claw.forward, claw.up) * Quaternion.Euler(0, -90, 0));
                _hook.line.SetPosition(0, _hook.firePoint.position);
                // The last rope point goes to the projectile's tail, not to the claw.
                _hook.line.SetPosition(_hook.line.positionCount - 1,
                    _projectile.transform.position + claw.forward * _plungerTail);
            }
            // Meshes are swapped only when the state changes, not every frame.
            if (_projectile.activeSelf == loaded)
            {
                return;
            }
            _projectile.SetActive(loaded);
            var body = (SkinnedMeshRenderer)Surface;
            body.sharedMesh = loaded ? _unloadedMesh : _bodyMesh;
            // The new shared mesh has different bounds, so localBounds is reset to match, which
            // keeps culling correct.
            body.localBounds = body.sharedMesh.bounds;
            // The collider follows the render mesh: the packed hull while the plunger is out, the
            // full body otherwise.
            _collider.sharedMesh = loaded ? _unloadedHull : _bodyMesh;
        }

        /// <summary>
        /// Returns the stock hit array and empties hook.rescueHit only when this component is
        /// present and the cue played; null means the stock sound runs unchanged.
        /// </summary>
        private static SFX_Instance[] ReplaceImpact(RescueHook hook,
            string cue, Vector3 at)
        {
            if (hook.GetComponent<GrapplerPresentation>() == null ||
                !FortniteCuePlayer.Play(cue, at, FortniteAudio.MixVolume, 0f))
            {
                return null;
            }
            var stock = hook.rescueHit;
            hook.rescueHit = Array.Empty<SFX_Instance>();
            return stock;
        }

        [HarmonyPatch(typeof(Item), "AddPhysics")]
        private static class Install
        {
            /// <summary>
            /// Catching here keeps a failed attach from breaking the item's physics setup; it just
            /// keeps the stock model.
            /// </summary>
            private static void Postfix(Item __instance)
            {
                if (!__instance.TryGetComponent(out RescueHook hook))
                {
                    return;
                }
                try
                {
                    Attach(__instance, hook);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"Original Fortnite Grappler unavailable: {exception.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(Item), "Awake")]
        private static class PickupCenter
        {
            private static void Postfix(Item __instance)
            {
                if (__instance.TryGetComponent(out GrapplerPresentation presentation))
                {
                    // Only takes effect if the component already exists when Awake finishes; then
                    // the body renderer becomes the item's main renderer.
                    __instance.mainRenderer = presentation.Surface;
                }
            }
        }

        [HarmonyPatch(typeof(RescueHook), "Fire")]
        private static class FireSound
        {
            private static void Prefix(RescueHook __instance, out SFX_Instance[] __state)
            {
                __state = null;
                if (__instance.GetComponent<GrapplerPresentation>() == null)
                {
                    return;
                }
                // Counts as first person only when the local character holds the hook and the tool
                // camera rig is inactive; that cue is played with no position.
                var firstPerson = __instance.playerHoldingItem == Character.localCharacter &&
                    !ToolCameraRig.IsActive;
                var cue = firstPerson ? "GrapplerFireFirstPerson" : "GrapplerFire";
                if (!FortniteCuePlayer.Play(cue,
                    firstPerson ? (Vector3?)null : __instance.firePoint.position,
                    FortniteAudio.MixVolume, 0f))
                {
                    return;
                }
                // Stock shot sounds are saved and blanked only after the cue played, so a missing
                // cue leaves them in place.
                __state = __instance.rescueShot;
                __instance.rescueShot = Array.Empty<SFX_Instance>();
            }

            /// <summary>
            /// Runs even if Fire throws, so the saved array always goes back.
            /// </summary>
            private static void Finalizer(RescueHook __instance, SFX_Instance[] __state)
            {
                if (__state != null)
                {
                    __instance.rescueShot = __state;
                }
            }
        }

        // RescueHook sends the terrain impact to every actor; the wrapper also
        // implements the stock remote branch. Preserve only the exact original
        // fallback when this component is present but Fortnite's cue is absent.
        [HarmonyPatch(typeof(RescueHook), "RPCA_RescueWall")]
        private static class WallImpact
        {
            private static void Prefix(RescueHook __instance, Vector3 targetPos,
                out SFX_Instance[] __state)
            {
                // A wall hit plays its cue at the target position.
                __state = ReplaceImpact(__instance, "GrapplerImpact", targetPos);
            }

            private static void Finalizer(RescueHook __instance,
                SFX_Instance[] __state)
            {
                if (__state != null)
                {
                    __instance.rescueHit = __state;
                }
            }
        }

        [HarmonyPatch(typeof(RescueHook), "RPCA_RescueCharacter")]
        private static class RescueImpact
        {
            private static void Prefix(RescueHook __instance,
                PhotonView characterView, out SFX_Instance[] __state)
            {
                // A null view or a view without a Character yields null, leaving the stock hit
                // sound in place.
                __state = characterView != null &&
                    characterView.TryGetComponent(out Character character)
                    ? ReplaceImpact(__instance, "GrapplerRescueImpact", character.Center)
                    : null;
            }

            private static void Finalizer(RescueHook __instance,
                SFX_Instance[] __state)
            {
                if (__state != null)
                {
                    __instance.rescueHit = __state;
                }
            }
        }
    }
}
