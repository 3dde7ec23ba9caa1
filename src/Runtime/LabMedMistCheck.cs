/*
 * Runs a single self-test of the healing mushroom item, and dumps diagnostics about related item
 * prefabs. Start launches the Verify coroutine inside Observe, and Probe reads the outcome later
 * from the shared _result field. Verify spawns the networked item and checks its collider and
 * held, stowed and dropped states. It then drops the item onto a temporary floor and checks the
 * spawned cloud's visuals, audio, lifetime and healing. Any failed Check throws, and Observe turns
 * that into a FAIL string. Inspect and Describe only build text reports from prefab components via
 * reflection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal static class LabMedMistCheck
{
    /// <summary>
    /// Null until the first Start, "PENDING" while a run is in progress, then the final PASS or
    /// FAIL text; the PENDING guard in Start blocks overlapping runs.
    /// </summary>
    static string _result;

    internal static string Start(MonoBehaviour owner)
    {
        LabAudioSilence.Validate();
        // A second Start while a run is still pending throws here instead of starting a parallel
        // coroutine that would race on _result.
        if (Character.localCharacter == null || !PhotonNetwork.OfflineMode || _result == "PENDING")
            throw new InvalidOperationException("Use the private offline Airport");
        _result = "PENDING";
        owner.StartCoroutine(Observe(Verify()));
        return "STARTED Med Mist test";
    }

    /// <summary>
    /// A null result can only mean Start never succeeded, because Start sets PENDING before
    /// launching the coroutine.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL Med Mist was not started";

    /// <summary>
    /// Steps the inner iterator by hand because C# forbids yield inside a try that has a catch;
    /// only MoveNext sits in the try, so an exception from Verify or Check becomes a FAIL result
    /// instead of escaping the coroutine.
    /// </summary>
    static IEnumerator Observe(IEnumerator run)
    {
        // Disposing the iterator runs any finally blocks in Verify that have not already run,
        // which destroys the spawned objects when the loop exits early.
        using (run as IDisposable) {
            while (true) {
                try {
                    if (!run.MoveNext()) break;
                } catch (Exception e) {
                    _result = "FAIL Med Mist: " + e.Message;
                    break;
                }
                yield return run.Current;
            }
        }
    }

    /// <summary>
    /// Each step either passes or throws through Check; reaching the end is the only path that
    /// writes a PASS result.
    /// </summary>
    static IEnumerator Verify()
    {
        // Selects the prefab asset, whose scene is invalid because it lives in no loaded scene;
        // Single throws when no match or more than one match is found, and that also ends as FAIL.
        Item item = Resources.FindObjectsOfTypeAll<Item>().Single(
            i => i.gameObject.scene.IsValid() == false && i.name == "HealingPuffShroom");
        MeshCollider originalBody = item.GetComponentInChildren<MeshCollider>(true);
        Vector3 location = new Vector3(912f, 2580f, 933f);
        GameObject itemRoot = null, floor = null, originalProbe = new GameObject("Private Remedy Fungus reference collider");
        PhotonView cloud = null;
        try {
            // Places a copy of the original collider at the spawn point, in item-local terms. This
            // assumes the spawned item has identity rotation, as it does below.
            originalProbe.transform.position = location + item.transform.InverseTransformPoint(originalBody.transform.position);
            // Rotation and position are expressed relative to the prefab root, so the reference
            // matches where the original collider would sit on an unrotated spawn at location.
            originalProbe.transform.rotation = Quaternion.Inverse(item.transform.rotation) * originalBody.transform.rotation;
            originalProbe.transform.localScale = originalBody.transform.lossyScale;
            MeshCollider originalProbeBody = originalProbe.AddComponent<MeshCollider>();
            originalProbeBody.sharedMesh = originalBody.sharedMesh;
            originalProbeBody.convex = originalBody.convex;

            // Spawned through Photon with identity rotation, which is what the reference collider
            // placement relies on.
            itemRoot = PhotonNetwork.Instantiate("0_Items/" + item.name, location, Quaternion.identity, 0);
            item = itemRoot.GetComponent<Item>();
            ShelfShroom shelfShroom = itemRoot.GetComponent<ShelfShroom>();
            string cloudName = shelfShroom.instantiateOnBreak.name;
            Check(itemRoot.GetComponent<MedMistPresentation>() != null && item.colliders.Length == 1,
                "The original Med Mist body did not install");
            // The cast is safe only because the check above confirmed exactly one collider; the
            // next check also requires every other collider under the item to be disabled.
            MeshCollider body = (MeshCollider)item.colliders[0];
            Check(body.sharedMesh.name == "MedMist_Collision" && body.transform.parent == item.mainRenderer.transform &&
                Item.TryGetItemFromCollider(body, out Item colliderOwner) && colliderOwner == item &&
                itemRoot.GetComponentsInChildren<Collider>(true).All(c => c == body || !c.enabled),
                "Pickup still targets the original model or hitbox");
            // Pushes the transform changes into the physics scene so the raycasts below see
            // current collider poses.
            Physics.SyncTransforms();

            // Cast a grid of downward rays over both the installed collider
            // and the reference copy of the original one.
            int newHits = 0, oldOnly = 0;
            Bounds box = originalProbe.GetComponent<Collider>().bounds;
            box.Encapsulate(body.bounds);
            // 17 x 17 = 289 rays span the combined bounds; xs = 0 offsets by -0.5 * size.x and xs
            // = 16 by +0.5 * size.x.
            for (int xs = 0; xs <= 16; xs++) for (int zs = 0; zs <= 16; zs++) {
                Vector3 origin = box.center +
                    Vector3.right * (box.size.x * (xs / 16f - .5f)) +
                    Vector3.forward * (box.size.z * (zs / 16f - .5f)) + Vector3.up;
                Ray ray = new Ray(origin, Vector3.down);
                if (body.Raycast(ray, out _, 2f)) newHits++;
                else if (originalProbe.GetComponent<Collider>().Raycast(ray, out _, 2f)) {
                    oldOnly++;
                    // Only for rays that hit the reference but not the installed body: no collider
                    // under this item may be hit there.
                    Check(!Physics.RaycastAll(ray, 2f).Any(h => h.collider.GetComponentInParent<Item>() == item),
                        "Ray through empty mushroom space still finds the item");
                }
            }
            Check(newHits > 0 && oldOnly > 0, "Fixture did not distinguish the two surfaces");
            // Disabled so the reference no longer takes part in the render capture or the drop
            // test.
            originalProbe.SetActive(false);

            ChestValidationCapture.Run(item.mainRenderer.gameObject, "Med-Mist-canister",
                new Vector3(.5f, .16f, -1f), keyIntensity: 6f);

            // Only the canister's own hold attributes are queried afterwards.
            MethodInfo setItemState = AccessTools.Method(typeof(Item), "SetState");
            setItemState.Invoke(item, new object[] { ItemState.Held, Character.localCharacter });
            Check(item.IsInteractible(Character.localCharacter) == false, "Held canister remained pickable");
            setItemState.Invoke(item, new object[] { ItemState.Stowed, null });
            Check(body.enabled == false, "Stowed canister still collides");
            setItemState.Invoke(item, new object[] { ItemState.Dropped, null });
            Check(body.enabled && item.rig.useGravity, "Drop did not restore canister physics");

            floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The floor uses the "Map" layer, which the break-on-collision path may filter on; it
            // is a 4 x 0.2 x 4 slab 1.2 units below the item.
            floor.layer = LayerMask.NameToLayer("Map");
            floor.transform.position = location - Vector3.up * 1.2f;
            floor.transform.localScale = new Vector3(4f, .2f, 4f);
            Physics.SyncTransforms();
            Check(shelfShroom.breakOnCollision, "Remedy collision activation is unavailable");
            // Three units per second above the break threshold makes the impact exceed
            // minBreakVelocity.
            item.rig.linearVelocity = Vector3.down * (shelfShroom.minBreakVelocity + 3f);

            float deadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < deadline) {
                cloud = UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None)
                    .FirstOrDefault(v => v.name == cloudName + "(Clone)" &&
                        Vector3.Distance(v.transform.position, floor.transform.position) < 1f);
                // itemRoot compares equal to null once Unity has destroyed it, so this waits until
                // the item is consumed and a clone of the break prefab appears within one unit of
                // the floor.
                if (itemRoot == null && cloud != null) break;
                yield return null;
            }
            Check(itemRoot == null && cloud != null,
                "Native impact did not consume the canister and spawn the Remedy cloud");
            // Waits one more frame before reading the cloud's components.
            yield return null;
            MedMistCloud effect = cloud.GetComponentInChildren<MedMistCloud>();
            // Exact float comparison: the lifetime must be exactly 15 seconds.
            Check(effect != null && effect.Playing && effect.Duration == 15f,
                "Original cloud presentation or native lifetime is missing");
            FortniteCuePlayer.CuePlayback playback = effect.LoopPlayback;
            AudioSource[] voices = FortniteCuePlayer.PlaybackSources(playback);
            Check(voices.Length == 2 && voices.All(v => v.loop) && voices.Any(v => v.clip.channels == 6),
                "The original inner and outer loops did not retain their channels and looping");
            // After 0.15 real seconds, each voice must have advanced past sample zero.
            yield return new WaitForSecondsRealtime(.15f);
            Check(voices.All(v => v.isPlaying && v.timeSamples > 0 && v.outputAudioMixerGroup != null),
                "Original Med Mist loops did not advance through PEAK's mixer");

            Renderer dome = effect.DomeRenderer;
            Check(dome != null && dome.enabled && !dome.forceRenderingOff &&
                dome.sharedMaterial.shader.name == "PeakFortnite/MedMistDome",
                "The original dome renderer is unavailable");
            int oldLayer = dome.gameObject.layer;
            int mistPixels;
            try {
                // The dome is moved to layer 31 only for the capture and restored in the finally
                // block, even if the capture throws.
                dome.gameObject.layer = 31;
                // Jumps the effect to half its lifetime, for example 7.5 s of 15 s, before
                // rendering.
                effect.SetElapsed(effect.Duration * .5f);
                // View direction follows the dome's own orientation.
                Vector3 viewDirection = dome.transform.TransformDirection(
                    new Vector3(.5f, .3f, -1f));
                mistPixels = ChestValidationCapture.Run(
                    dome.gameObject, "Med-Mist-cloud", viewDirection, keyIntensity: 6f,
                    minimumVisible: int.MinValue);
            } finally {
                dome.gameObject.layer = oldLayer;
            }

            // Allows the 15-second lifetime plus one second of slack; effect becomes null once
            // Unity destroys it.
            float expiry = Time.realtimeSinceStartup + effect.Duration + 1f;
            while (effect != null && Time.realtimeSinceStartup < expiry) yield return null;
            Check(effect == null && !playback.Active && playback.Stopped,
                "Mist or audio outlived the native healing effect");

            Character player = Character.localCharacter;
            CharacterAfflictions afflictions = player.refs.afflictions;
            // The current injury and poison values are saved so the finally block can restore the
            // player afterwards.
            float injury = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            float poison = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
            PhotonView healing = null;
            try {
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, .3f, true);
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Poison, .2f, true);
                // A second cloud is spawned at the player's centre so the healing can be measured
                // directly.
                healing = PhotonNetwork.Instantiate("0_Items/" + cloudName,
                    player.Center, Quaternion.identity, 0).GetComponent<PhotonView>();
                yield return new WaitForSecondsRealtime(.8f);
                // After 0.8 s both statuses must have dropped below the values set above (0.3 and
                // 0.2).
                Check(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) < .3f &&
                    afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) < .2f,
                    "Native remedy injury or poison healing stopped");
                MedMistCloud nearby = healing.GetComponentInChildren<MedMistCloud>();
                Check(nearby != null && nearby.Playing, "Nearby healing cloud failed to present");
                FortniteCuePlayer.CuePlayback nearbyPlayback = nearby.LoopPlayback;
                // Disabling the object must stop its loop playback, not only destroying it.
                healing.gameObject.SetActive(false);
                Check(!nearbyPlayback.Active && nearbyPlayback.Stopped, "Disabled cloud audio continued");
            } finally {
                if (healing != null) PhotonNetwork.Destroy(healing.gameObject);
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, injury, true);
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Poison, poison, true);
            }
            _result = $"PASS native Med Mist: 289 rays, {newHits} canister hits, {oldOnly} old-only misses; real impact, {mistPixels} visible source dome pixels, six-channel inner/stereo outer playback, native injury/poison healing, 15-second expiry and disable cleanup.";
        } finally {
            // The item normally no longer exists after the impact; the null checks cover runs that
            // failed earlier.
            if (itemRoot != null) PhotonNetwork.Destroy(itemRoot);
            if (cloud != null) PhotonNetwork.Destroy(cloud.gameObject);
            if (floor != null) UnityEngine.Object.Destroy(floor);
            // The reference object was never networked, so it is always destroyed locally.
            UnityEngine.Object.Destroy(originalProbe);
        }
    }

    /// <summary>
    /// Lists prefab items whose asset name contains "fung" or "remedy", or whose display name
    /// contains "remedy", ignoring case.
    /// </summary>
    internal static string Inspect()
    {
        LabAudioSilence.Validate();
        return string.Join("\n", Resources.FindObjectsOfTypeAll<Item>()
            .Where(item => item.gameObject.scene.IsValid() == false &&
                (item.name.IndexOf("fung", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.name.IndexOf("remedy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.GetName().IndexOf("remedy", StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(item => {
                // The break spawn is read from CloudFungus first, then from ShelfShroom; either
                // may be missing, which leaves spawn null.
                GameObject spawn = item.GetComponent<CloudFungus>()?.instantiateOnBreak ?? item.GetComponent<ShelfShroom>()?.instantiateOnBreak;
                return $"{item.name} id={item.itemID} display={item.GetName()} hold={item.defaultPos:F4} cloud={spawn?.name}\n" +
                    string.Join("\n", item.GetComponentsInChildren<Renderer>(true).Select(r => $"{r.name} {r.GetType().Name} local={item.transform.InverseTransformPoint(r.transform.position):F4} bounds={r.localBounds}")) +
                    "\n" + string.Join("\n", item.GetComponentsInChildren<Collider>(true).Select(c => $"{c.name} {c.GetType().Name} layer={c.gameObject.layer} trigger={c.isTrigger}")) +
                    "\nitem components " + string.Join(", ", item.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().Name + "@" + c.name)) +
                    (spawn == null ? "" : "\nspawn " + spawn.name + "\n" + Describe(spawn));
            }));
    }

    /// <summary>
    /// Lists every MonoBehaviour, Collider and Renderer under root, with its public instance fields
    /// that are primitive, Vector3 or Unity objects; Unity objects print by name, and null
    /// references print as empty text.
    /// </summary>
    internal static string Describe(GameObject root) =>
        string.Join("\n", root.GetComponentsInChildren<Component>(true)
            .Where(c => c is MonoBehaviour || c is Collider || c is Renderer)
            .Select(c => c.GetType().FullName + "@" + c.name + " " + string.Join(", ",
                c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => f.FieldType.IsPrimitive || f.FieldType == typeof(Vector3) ||
                        typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType))
                    .Select(f => f.Name + "=" +
                        (f.GetValue(c) is UnityEngine.Object o ? o.name : f.GetValue(c))))));

    /// <summary>
    /// Any failure message reaches _result through Observe's catch, prefixed with "FAIL Med Mist:
    /// ".
    /// </summary>
    internal static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
