/*
 * Checks the replaced grappler items in an offline session by finding their prefabs, spawning
 * network copies and testing them against the game's own item code. Prefabs supplies the unplaced
 * hook items. Inspect turns their transforms, renderers and colliders into text. Verify compares
 * each spawn's single new mesh collider with a rebuilt copy of the original by casting grids of
 * rays, then drives the item through states, flight, retraction, firing, cooking and sound cues.
 * Any failed check throws at once, and spawned objects are destroyed in finally blocks.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime;

// Private Airport validation for the Fortnite Grappler source.
internal static class LabGrapplerCheck
{
    /// <summary>
    /// An Item whose GameObject has no valid scene is an asset that is not placed in a loaded
    /// scene, so this returns prefabs rather than live instances; only those carrying a RescueHook
    /// are kept.
    /// </summary>
    private static Item[] Prefabs()
    {
        return Resources.FindObjectsOfTypeAll<Item>()
            .Where(item => !item.gameObject.scene.IsValid() && item.GetComponent<RescueHook>() != null)
            .ToArray();
    }

    /// <summary>
    /// Validates LabAudioSilence first, then joins one Inspect(Item) report per prefab with
    /// newlines; with no matching prefabs the result is an empty string.
    /// </summary>
    internal static string Inspect()
    {
        LabAudioSilence.Validate();
        return string.Join("\n", Prefabs().Select(Inspect));
    }

    /// <summary>
    /// Requires a local character, Photon offline mode and exactly two hook prefabs; returns a PASS
    /// summary of counts, or throws InvalidOperationException carrying the label of the first check
    /// that failed.
    /// </summary>
    internal static string Verify()
    {
        LabAudioSilence.Validate();
        Character me = Character.localCharacter;
        if (me == null || !PhotonNetwork.OfflineMode) throw new InvalidOperationException("Use the private offline Airport");
        Item[] prefabs = Prefabs();
        if (prefabs.Length != 2) throw new InvalidOperationException("Both Rescue Hook prefabs are required");

        // rayChecks counts every ray cast over both prefabs, while checks counts only Check calls
        // that passed.
        int rayChecks = 0;
        int checks = 0;
        // Local checker passed as an Action to VerifyNativeCooking and VerifyNativeFire, so their
        // passes add to the same checks total.
        void Check(bool ok, string label)
        {
            if (!ok) throw new InvalidOperationException(label);
            checks++;
        }

        // SetState is fetched by reflection and invoked directly to put the item into each native
        // state without player input.
        MethodInfo setState = AccessTools.Method(typeof(Item), "SetState");
        foreach (Item prefab in prefabs)
        {
            Vector3 copyPosition = new(910f, 2600f, 930f);
            MeshCollider sourceCollider = prefab.GetComponentInChildren<MeshCollider>(true);
            GameObject reference = new("Private native collider reference");
            GameObject networked = null;
            try
            {
                // The reference rebuilds the prefab's original mesh collider at the same offset
                // from copyPosition that it has from the prefab root, so it overlaps the spawned
                // item and the two volumes can be compared.
                reference.transform.position = copyPosition + prefab.transform.InverseTransformPoint(sourceCollider.transform.position);
                reference.transform.rotation = Quaternion.Inverse(prefab.transform.rotation) * sourceCollider.transform.rotation;
                reference.transform.localScale = sourceCollider.transform.lossyScale;
                MeshCollider collider = reference.AddComponent<MeshCollider>();
                collider.sharedMesh = sourceCollider.sharedMesh;
                collider.convex = sourceCollider.convex;
                // Spawning through PhotonNetwork under "0_Items/" plus the prefab name gives a
                // live networked instance, which the finally block removes with
                // PhotonNetwork.Destroy.
                networked = PhotonNetwork.Instantiate("0_Items/" + prefab.name, copyPosition, Quaternion.identity);
                Item item = networked.GetComponent<Item>();
                GrapplerPresentation grip = networked.GetComponent<GrapplerPresentation>();
                // The spawn must expose exactly one collider, a MeshCollider, which becomes the
                // surface used by every later state and ray check.
                Check(grip != null && item.colliders.Length == 1 && item.colliders[0] is MeshCollider, "Missing Grappler replacement");
                Collider surface = item.colliders[0];
                Check(item.mainRenderer == grip.Surface && item.Center() == grip.Surface.bounds.center, "Pickup center uses the old mesh");
                // Every other collider in the hierarchy, inactive ones included, must be disabled.
                Check(item.GetComponentsInChildren<Collider>(true).All(c => c == surface || !c.enabled), "An original collider is still active");
                Check(Item.TryGetItemFromCollider(surface, out Item found) && found == item, "PEAK collider lookup is stale");

                // Ground with a null holder, then SyncTransforms so raycasts and bounds see the
                // state SetState applied.
                setState.Invoke(item, new object[] { ItemState.Ground, null });
                Physics.SyncTransforms();
                Check(surface.enabled && !surface.isTrigger && item.IsInteractible(me), "Dropped pickup lost its physical surface");

                // The combined bounds enclose both the rebuilt original and the new surface, so
                // the ray grid covers both shapes.
                Bounds both = collider.bounds;
                both.Encapsulate(surface.bounds);
                int surfaceHits = 0, referenceOnlyHits = 0;
                // Rays run along up and along right; for each axis a 17 by 17 grid spans the
                // combined bounds on the other of those two axes and on z. At x = 0 the factor is
                // 0/16 - .5 = -.5 and at x = 16 it is +.5, so the grid runs edge to edge. Each ray
                // starts 2 units back along its axis and reaches 4 units: 2 × 289 = 578 rays per
                // prefab, 1156 for the two required prefabs.
                foreach (Vector3 axis in new[] { Vector3.up, Vector3.right })
                {
                    Vector3 square = axis == Vector3.up ? Vector3.right : Vector3.up;
                    for (int x = 0; x <= 16; x++)
                    for (int y = 0; y <= 16; y++)
                    {
                        Vector3 start = both.center + square * (Vector3.Dot(both.size, square) * (x / 16f - .5f))
                            + Vector3.forward * (both.size.z * (y / 16f - .5f)) - axis * 2f;
                        Ray ray = new(start, axis);
                        bool hitReference = collider.Raycast(ray, out RaycastHit _, 4f);
                        bool hitSurface = surface.Raycast(ray, out RaycastHit _, 4f);
                        if (hitSurface) surfaceHits++;
                        // A ray that hits only the rebuilt original marks volume the new hull
                        // lacks; a scene-wide RaycastAll there must not return any collider whose
                        // parent Item is this item.
                        if (hitReference && !hitSurface)
                        {
                            referenceOnlyHits++;
                            Check(!Physics.RaycastAll(ray, 4f).Any(h => h.collider.GetComponentInParent<Item>() == item), "Ray through the original-only volume still finds the item");
                        }
                        rayChecks++;
                    }
                }
                // At least one ray through each kind of volume is required, otherwise the grid
                // proved nothing about the difference.
                Check(surfaceHits > 0 && referenceOnlyHits > 0, "Could not distinguish the new hitbox from the original");

                // The reference is deactivated so it plays no part in the state checks that
                // follow.
                reference.SetActive(false);
                // Held by the local character keeps the collider enabled but makes the item not
                // interactible; Backpack must disable it and make it a trigger; back on Ground it
                // must be solid again with gravity on.
                setState.Invoke(item, new object[] { ItemState.Held, me });
                Check(surface.enabled && !item.IsInteractible(me), "Native carry no longer controls pickup");
                setState.Invoke(item, new object[] { ItemState.Backpack, null });
                Check(!surface.enabled && surface.isTrigger, "Stowed Grappler still has world collision");
                setState.Invoke(item, new object[] { ItemState.Ground, null });
                Check(surface.enabled && !surface.isTrigger && item.rig.useGravity, "Dropped Grappler did not restore its new hull");

                RescueHook hook = item.GetComponent<RescueHook>();
                // _muzzle and _grip are static fields, read with a null target, holding points
                // local to the surface. Transformed to world space, the muzzle must meet the hook
                // fire point within 0.001, and the grip must lie within 0.1 of Hand_R and at least
                // 0.02 ahead of it along the fire direction.
                Vector3 muzzle = (Vector3)AccessTools.Field(typeof(GrapplerPresentation), "_muzzle").GetValue(null);
                Check(Vector3.Distance(grip.Surface.transform.TransformPoint(muzzle), hook.firePoint.position) < .001f, "Source muzzle and native fire point diverged");
                Vector3 grip0 = (Vector3)AccessTools.Field(typeof(GrapplerPresentation), "_grip").GetValue(null);
                Vector3 gripWorld = grip.Surface.transform.TransformPoint(grip0);
                Transform rightHand = item.transform.Find("Hand_R");
                Check(Vector3.Distance(rightHand.position, gripWorld) < .1f
                    && Vector3.Dot(gripWorld - rightHand.position, hook.firePoint.forward) > .02f,
                    "Right wrist is not behind the source grip");

                MethodInfo lateUpdate = AccessTools.Method(typeof(GrapplerPresentation), "LateUpdate");
                // Both meshes are captured before flight so launching can be shown to swap
                // renderer and collision meshes, and retracting to restore these exact instances.
                Mesh gripMesh = ((SkinnedMeshRenderer)grip.Surface).sharedMesh, collisionMesh = ((MeshCollider)surface).sharedMesh;
                // An enabled line with the claw 2 units ahead stands for a shot in flight;
                // LateUpdate is invoked by hand so the presentation reacts without waiting for a
                // frame.
                hook.line.enabled = true;
                hook.claw.transform.SetPositionAndRotation(copyPosition + Vector3.forward * 2f, Quaternion.identity);
                lateUpdate.Invoke(grip, null);
                Transform flying = item.transform.Find("Fortnite source SM_Grappling_Hook_Projectile_Final");
                // The flying projectile child must be active and carry no collider of its own.
                Check(flying != null && flying.gameObject.activeSelf && flying.GetComponentInChildren<Collider>() == null, "Native flight did not show the original plunger");
                Check(Vector3.Distance(hook.line.GetPosition(0), hook.firePoint.position) < .001f, "Rope does not start at the muzzle");
                Check(((SkinnedMeshRenderer)grip.Surface).sharedMesh != gripMesh && ((MeshCollider)surface).sharedMesh != collisionMesh, "Launching left a mounted plunger or its collision in place");
                // Captures run only for the prefab named "RescueHook", not for the other variant.
                if (prefab.name == "RescueHook")
                    ChestValidationCapture.Run(networked, "Grappler-deployed", new Vector3(.8f, .45f, -1f),
                        6f, 640, 1500, 1.8f);

                // A disabled line stands for retraction, after which the projectile must hide and
                // both original meshes return.
                hook.line.enabled = false;
                lateUpdate.Invoke(grip, null);
                Check(!flying.gameObject.activeSelf, "Retracted plunger left a stray projectile");
                Check(((SkinnedMeshRenderer)grip.Surface).sharedMesh == gripMesh && ((MeshCollider)surface).sharedMesh == collisionMesh, "Retracting did not restore the mounted plunger and its collision");
                if (prefab.name == "RescueHook")
                    ChestValidationCapture.Run(grip.Surface.gameObject, "Grappler-dropped", null,
                        6f, 640, 1500, 1.8f);

                // The fire check starts from the Ground state set above and returns the item to
                // Ground before the spawn is destroyed.
                VerifyNativeFire(item, hook, setState, me, Check);
            }
            finally
            {
                // Runs even after a failed check; networked is still null if setup threw before
                // the spawn.
                if (networked != null) PhotonNetwork.Destroy(networked);
                UnityEngine.Object.Destroy(reference);
            }
        }

        // Only actual PEAK cooking items have the source burnt-plunger effect.
        int cookedItems = 0;
        foreach (Item prefab in prefabs)
        {
            // A fresh spawn per prefab starts from uncooked data; cookedItems counts only variants
            // whose prefab can be cooked.
            GameObject source = PhotonNetwork.Instantiate("0_Items/" + prefab.name, new Vector3(930f, 2600f, 930f), Quaternion.identity);
            try
            {
                if (VerifyNativeCooking(prefab, source, Check)) cookedItems++;
            }
            finally
            {
                if (source != null) PhotonNetwork.Destroy(source);
            }
        }

        // cueResults sums what ValidateAction returns for the four actions; each cue must also
        // schedule at the character center and is stopped at once.
        int cueResults = 0;
        foreach (string action in new[] { "GrapplerFire", "GrapplerFireFirstPerson", "GrapplerImpact", "GrapplerRescueImpact" })
        {
            cueResults += FortniteCuePlayer.ValidateAction(action);
            Check(FortniteCuePlayer.PlayTracked(action, me.Center, .1f, out FortniteCuePlayer.CuePlayback cue, 0f, false) && cue.Active, "Source Grappler cue did not schedule: " + action);
            cue.Stop();
        }

        return "PASS native Grappler: " + prefabs.Length + " actual items, " + rayChecks +
            " old/new rays, " + checks + " checks, " + cueResults +
            " source cue wave references; native Ground/Held/Backpack/drop transitions and first-cook wreck tint on " + cookedItems + " eligible variants.";
    }

    // Uses the PEAK cooking surface. A first cook is one source over-cook, not repeated over-cooking.
    // The validator reads the real item state instead of simulating its wreck decision.
    private static bool VerifyNativeCooking(Item prefab, GameObject root, Action<bool,string> check)
    {
        string name = prefab.name;
        Item spawned = root.GetComponent<Item>();
        GrapplerPresentation source = root.GetComponent<GrapplerPresentation>();
        ItemCooking cookingPrefab = prefab.GetComponent<ItemCooking>();
        ItemCooking cooking = spawned.GetComponent<ItemCooking>();
        // Messages carry both values so a failure shows what differed between prefab and spawn.
        check(spawned.itemID == prefab.itemID && cookingPrefab != null && cooking != null && source != null,
            name + " cooking spawn differs from prefab: id=" + spawned.itemID + ", prefabId=" + prefab.itemID +
            ", prefabCook=" + (cookingPrefab != null) + ", instanceCook=" + (cooking != null) +
            ", sourceView=" + (source != null));
        check(cooking.canBeCooked == cookingPrefab.canBeCooked,
            name + " cooking eligibility differs from prefab: prefab=" + cookingPrefab.canBeCooked +
            ", instance=" + cooking.canBeCooked);
        // Non-cookable prefabs return false before any cooking, and the caller does not count
        // them.
        if (!cookingPrefab.canBeCooked) return false;
        check(spawned.itemState == ItemState.Ground,
            name + " cooking spawn is " + spawned.itemState + ", expected Ground");
        check(spawned.photonView.AmController, name + " cooking spawn lacks the native Photon controller");
        // ItemUses and timesCookedLocal must both start at 0, so the counts read after
        // FinishCooking come from this single call.
        int dataBefore = spawned.GetData<IntItemData>(DataEntryKey.ItemUses).Value;
        check(cooking.timesCookedLocal == 0 && dataBefore == 0,
            name + " cooking spawn already has cooked data: local=" + cooking.timesCookedLocal + ", data=" + dataBefore);
        // Single throws unless exactly one renderer named RescueClawBody with rendering forced off
        // exists.
        MeshRenderer burnable = spawned.GetComponentsInChildren<MeshRenderer>().Single(renderer =>
            renderer.name == "RescueClawBody" && renderer.forceRenderingOff);
        // Captured before cooking: slot 0 is the body material and slot 1 the glass.
        Material[] materials = source.Surface.sharedMaterials;
        check(materials.Length == 2, name + " has " + materials.Length + " source material slots instead of body and glass");
        Material before = burnable.sharedMaterial;
        Color sourceTint = before.GetColor("_Tint");
        Texture sourceBody = materials[0].GetTexture("_BaseMap");
        Texture sourceNormal = materials[0].GetTexture("_BumpMap");
        Color sourceGlass = materials[1].GetColor("_BaseColor");
        check(sourceBody != null, name + " source material " + materials[0].name + " has no diffuse map");
        check(sourceNormal != null, name + " source material " + materials[0].name + " has no normal map");
        // After one FinishCooking the code expects 5 local cooks, ItemUses 5, usability overridden
        // to false and the item still on Ground.
        cooking.FinishCooking();
        Optionable<bool> usabilityOverride = (Optionable<bool>)AccessTools.Field(typeof(Item), "overrideUsability").GetValue(spawned);
        Color cookColor = ItemCooking.GetCookColor(5);
        Material[] wreckedMaterials = source.Surface.sharedMaterials;
        check(cooking.timesCookedLocal == 5 && spawned.GetData<IntItemData>(DataEntryKey.ItemUses).Value == 5 &&
            usabilityOverride.IsSome && !usabilityOverride.Value && spawned.itemState == ItemState.Ground,
            name + " changed the native first-cook wreck or removed the ground item");
        // The body must get a new material keeping the original diffuse and normal maps with base
        // color equal to GetCookColor(5), while the old material stays white and the glass color
        // is unchanged.
        check(wreckedMaterials[0] != materials[0] && wreckedMaterials[0].GetTexture("_BaseMap") == sourceBody &&
            wreckedMaterials[0].GetTexture("_BumpMap") == sourceNormal &&
            Vector4.Distance(wreckedMaterials[0].GetColor("_BaseColor"), cookColor) < .001f &&
            Vector4.Distance(materials[0].GetColor("_BaseColor"), Color.white) < .001f &&
            Vector4.Distance(wreckedMaterials[1].GetColor("_BaseColor"), sourceGlass) < .001f,
            name + " lost the original body maps, burnt color or glass settings");
        // The hidden renderer's tint must become the source tint multiplied by the cook color,
        // while the material captured earlier keeps its original tint.
        check(Vector4.Distance(burnable.sharedMaterial.GetColor("_Tint"), sourceTint * cookColor) < .001f &&
            Vector4.Distance(before.GetColor("_Tint"), sourceTint) < .001f,
            name + " changed the stock renderer's cooking tint or its shared default");
        return true;
    }

    // Aims at a temporary grapple-compatible ceiling so the native read/start/release path is exercised.
    private static void VerifyNativeFire(Item item, RescueHook hook, MethodInfo setState, Character local, Action<bool,string> check)
    {
        // The camera pose is saved so the finally block can put it back.
        Transform look = MainCamera.instance.GetComponent<Camera>().transform;
        Vector3 position = look.position;
        Quaternion rotation = look.rotation;
        GameObject ceiling = GameObject.CreatePrimitive(PrimitiveType.Cube);
        FieldInfo pulling = AccessTools.Field(typeof(RescueHook), "isPulling");
        FieldInfo target = AccessTools.Field(typeof(RescueHook), "targetPos");
        MethodInfo release = AccessTools.Method(typeof(RescueHook), "RPCA_LetGo");
        try
        {
            // With identity rotation the camera looks along +z; a Unity primitive cube is 1 unit
            // wide, so with its center 8 units ahead its near face sits at 7.5, which is where the
            // pull target must land within 0.1.
            Vector3 handPosition = item.transform.position + Vector3.up * 2f;
            look.SetPositionAndRotation(handPosition, Quaternion.identity);
            // The cube is put on the Map layer so the hook treats it as a surface to grapple.
            ceiling.layer = LayerMask.NameToLayer("Map");
            ceiling.transform.position = handPosition + Vector3.forward * 8f;
            Physics.SyncTransforms();
            // The hook is held by the local character before Fire is invoked.
            setState.Invoke(item, new object[] { ItemState.Held, local });
            AccessTools.Method(typeof(RescueHook), "Fire").Invoke(hook, null);
            check((bool)pulling.GetValue(hook) && Vector3.Distance((Vector3)target.GetValue(hook), handPosition + Vector3.forward * 7.5f) < .1f,
                "Native Fire did not start the wall pull at its reticle hit");
            release.Invoke(hook, null);
            check(!(bool)pulling.GetValue(hook), "Native release failed to end the wall pull");
        }
        finally
        {
            // Releases a pull left active by a failed check, then drops the item, restores the
            // camera and removes the cube.
            if ((bool)pulling.GetValue(hook)) release.Invoke(hook, null);
            setState.Invoke(item, new object[] { ItemState.Ground, null });
            look.SetPositionAndRotation(position, rotation);
            UnityEngine.Object.Destroy(ceiling);
        }
    }

    /// <summary>
    /// Lists item id and hold position, each renderer with its local bounds, each collider with
    /// type and layer, with center and size for box colliders, then the hook's claw, drag point,
    /// claw butt and fire point. Named formats local position, euler angles and scale plus the
    /// position in item space.
    /// </summary>
    private static string Inspect(Item item)
    {
        RescueHook hook = item.GetComponent<RescueHook>();
        string Named(Transform t) => $"{t.name}: local {t.localPosition:F4}/{t.localEulerAngles:F2}/{t.localScale:F4}, item-local {item.transform.InverseTransformPoint(t.position):F4}";
        return $"{item.name} id={item.itemID} hold={item.defaultPos:F4}\n" +
               string.Join("\n", item.GetComponentsInChildren<Renderer>(true).Select(r => "renderer " + Named(r.transform) + " " + r.localBounds)) + "\n" +
               string.Join("\n", item.GetComponentsInChildren<Collider>(true).Select(c => "collider " + Named(c.transform) + " " + c.GetType().Name + " layer=" + c.gameObject.layer + (c is BoxCollider b ? $" center={b.center:F4} size={b.size:F4}" : ""))) + "\n" +
               "claw " + Named(hook.claw.transform) + "\nrope " + Named(hook.dragPoint) + "\nclaw butt " + Named(hook.clawButt) + "\nfire " + Named(hook.firePoint);
    }
}
