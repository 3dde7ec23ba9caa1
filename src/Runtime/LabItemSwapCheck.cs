/*
 * Runs an offline lab check that spawns replacement umbrellas, an energy drink, a flare gun and
 * two healing items, then drives them through the game's own state, use, cooking, firing and drop
 * code, asserting collision, audio and visual results. Start checks the session, marks the shared
 * _result as PENDING and starts Run on the owner, wrapped in Observe, which turns any exception
 * into a FAIL string. Probe reads that string. Run threads a running count through Require, yields
 * frames or realtime waits where the game must react, and removes its spawned objects and restores
 * character state in finally blocks before writing a PASS summary with its counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Holds a single shared outcome string, so one check at a time can run, and its status is read
    /// by polling Probe.
    /// </summary>
    internal static class LabItemSwapCheck
    {
        /// <summary>
        /// Null until the first Start, "PENDING" while Run is in progress, then a "FAIL ..." or
        /// "PASS ..." line. Start, Observe, Run and Probe all read or write it.
        /// </summary>
        private static string _result;

        /// <summary>
        /// Returns at once; the real outcome arrives later through Probe. It throws
        /// InvalidOperationException when there is no local character, when Photon is not in
        /// offline mode, or when a run is already pending.
        /// </summary>
        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            // The PENDING test stops a second coroutine from spawning fixtures at the same
            // positions and overwriting _result while the first is still running.
            if (Character.localCharacter == null || !PhotonNetwork.OfflineMode ||
                _result == "PENDING") throw new InvalidOperationException("Use the private offline Airport");
            // Set before the coroutine starts, so a Probe made in the same frame already reports
            // PENDING rather than an older PASS or FAIL.
            _result = "PENDING";
            // The coroutine lives on owner, so owner must stay active until the check ends; if
            // Unity stops the coroutine first, _result is left at PENDING.
            owner.StartCoroutine(Observe(Run()));
            return "STARTED source item swap check";
        }

        /// <summary>
        /// Before any Start, the null result is reported as a failure, so a caller polling too
        /// early cannot mistake it for success.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL item swap check was not started";

        /// <summary>
        /// Steps the Run iterator by hand because C# forbids yield return inside a try that has a
        /// catch. MoveNext and Current are read inside the inner try, and the yield happens outside
        /// it. An exception from any step ends the loop with a FAIL result that includes the
        /// exception text. The outer finally disposes Run, which runs any finally blocks Run has
        /// not yet left when Observe itself is disposed early.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            try
            {
                while (true)
                {
                    object step;
                    // Run's own finally blocks have already run by the time an exception reaches
                    // this catch, so the spawned fixtures are removed before FAIL is recorded.
                    try { if (!run.MoveNext()) break; step = run.Current; }
                    catch (Exception error) { _result = "FAIL item swap check: " + error; break; }
                    // Passes each yielded value, such as WaitForSecondsRealtime, on to Unity
                    // unchanged, so the waits inside Run keep their meaning.
                    yield return step;
                }
            }
            finally
            {
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// checks is passed by value, so every caller must assign the return value back. For
        /// example, with checks at 4 and a true condition it returns 5. With a false condition it
        /// throws with message, Observe records FAIL, and that increment is lost.
        /// </summary>
        private static int Require(bool condition, int checks, string message)
        {
            checks++;
            if (!condition) throw new InvalidOperationException(message);
            return checks;
        }

        /// <summary>
        /// Poses a healing prop as if it were in mid-use and captures it. It sets castProgress to
        /// 0.45, runs the presentation's LateUpdate at once, and captures the skinned surface. It
        /// then puts back the original progress and runs LateUpdate again. castProgress is written
        /// through a field if reflection finds one, otherwise through a property setter. If neither
        /// is found, SetProgress does nothing. The cast at the capture assumes a skinned held
        /// surface, which Run asserts before calling.
        /// </summary>
        private static void CaptureHealingUse(Item item, FortniteHealingPresentation view, string label)
        {
            // A Null graphics device means Unity is not rendering at all, so there is nothing to
            // capture.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var progress = AccessTools.Field(typeof(Item), "castProgress");
            var setter = AccessTools.PropertySetter(typeof(Item), "castProgress");
            void SetProgress(float value)
            {
                if (progress != null) progress.SetValue(item, value);
                else setter?.Invoke(item, new object[] { value });
            }
            // Read before the first SetProgress, so the finally block can put back whatever value
            // the game itself had set.
            float original = item.castProgress;
            var lateUpdate = AccessTools.Method(typeof(FortniteHealingPresentation), "LateUpdate");
            try
            {
                SetProgress(0.45f);
                // LateUpdate is called directly so the forced progress takes effect this frame
                // rather than after the game's next update.
                lateUpdate.Invoke(view, null);
                CaptureHealingProp((SkinnedMeshRenderer)view.Surface, label);
            }
            finally
            {
                // Runs even if the capture throws, so the item leaves this method with its real
                // progress and the matching pose.
                SetProgress(original);
                lateUpdate.Invoke(view, null);
            }
        }

        /// <summary>
        /// Builds world bounds for a skinned prop and captures it. It bakes the current pose into a
        /// temporary mesh and turns the baked local box into a world-space box with a margin. It
        /// then moves every renderer object under surface to layer 31 for the capture. The finally
        /// block puts back each object's layer and destroys the baked mesh.
        /// </summary>
        private static void CaptureHealingProp(SkinnedMeshRenderer surface, string label)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // Records each distinct renderer object together with its current layer before
            // anything changes, so the finally block can put back exactly those values.
            var home = surface.GetComponentsInChildren<Renderer>(true)
                .Select(renderer => renderer.gameObject).Distinct().Select(obj => (obj, obj.layer)).ToArray();
            var mesh = new Mesh();
            try
            {
                // BakeMesh gives the vertices of the current animated pose, so the bounds follow
                // the pose being shown and not the rest mesh.
                surface.BakeMesh(mesh);
                var b = mesh.bounds; var t = surface.transform;
                // Starts as a zero-size box at the world centre. The loops then enclose all eight
                // corners, center plus or minus extents for each sign of x, y and z, each moved to
                // world space. The result is an axis-aligned world box that holds the rotated
                // local box.
                var bounds = new Bounds(t.TransformPoint(b.center), Vector3.zero);
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2) bounds.Encapsulate(t.TransformPoint(
                        b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))));
                // Bounds.Expand grows the total size by the amount given. With a diagonal of 0.5
                // the size grows by 0.04, which is 0.02 on each side.
                bounds.Expand(bounds.size.magnitude * 0.08f);
                foreach (var (obj, _) in home) obj.layer = 31;
                // The view direction is fixed in the prop's local frame, so the camera angle turns
                // with the prop instead of staying fixed in the world.
                var viewDirection = t.TransformDirection(new Vector3(-0.65f, 0.65f, -1f));
                ChestValidationCapture.Run(surface.gameObject, label, viewDirection, 6f, 960, 250, 0.08f,
                    int.MinValue, bounds);
            }
            finally
            {
                // Runs even when the capture fails, so no renderer is left on layer 31.
                foreach (var (obj, layer) in home) obj.layer = layer;
                UnityEngine.Object.DestroyImmediate(mesh);
            }
        }

        /// <summary>
        /// Checks that ClearLaunchPosition stops at solid geometry but not at triggers. A thin cube
        /// is placed halfway along the head-to-muzzle line, facing along it. With the cube solid,
        /// the launch point must be 0.06 m in front of the surface the ray from the head first
        /// hits. With the cube a trigger, the launch point must equal the muzzle. Both checks allow
        /// 0.005 m.
        /// </summary>
        private static void CheckFlareMuzzleObstruction(Character character, Vector3 muzzle)
        {
            // CreatePrimitive adds a BoxCollider, and the rest of the method relies on that
            // collider.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            try
            {
                var head = character.Head;
                var direction = (muzzle - head).normalized;
                wall.layer = LayerMask.NameToLayer("Default");
                wall.transform.SetPositionAndRotation(Vector3.Lerp(head, muzzle, 0.5f),
                    Quaternion.LookRotation(direction));
                // Local z lies along the head-to-muzzle direction, so the wall is 0.04 thick
                // across the line and 0.5 by 0.5 in size.
                wall.transform.localScale = new Vector3(0.5f, 0.5f, 0.04f);
                var collider = wall.GetComponent<Collider>();
                // Without this sync, the collider would still report its old pose to Raycast and
                // ClearLaunchPosition until the next physics step.
                Physics.SyncTransforms();
                // Worked case: with head and muzzle 0.6 m apart, the wall centre sits at 0.3 and
                // its near face at 0.28. The normal there points back toward the head, so the
                // expected launch point is 0.22 along the line. The check fails if the ray misses
                // the wall or the result is more than 0.005 m away.
                if (!collider.Raycast(new Ray(head, direction), out var hit,
                        Vector3.Distance(head, muzzle)) ||
                    Vector3.Distance(FireworkFlarePresentation.ClearLaunchPosition(character, muzzle),
                        hit.point + hit.normal * 0.06f) > 0.005f)
                {
                    throw new InvalidOperationException(
                        "Solid Default-layer wall did not move the flare launch to its near side");
                }
                // The same wall is reused as a trigger, so the only difference between the two
                // cases is isTrigger.
                collider.isTrigger = true;
                Physics.SyncTransforms();
                if (Vector3.Distance(FireworkFlarePresentation.ClearLaunchPosition(character, muzzle),
                        muzzle) > 0.005f)
                    throw new InvalidOperationException("A trigger blocked the otherwise clear flare muzzle");
            }
            finally
            {
                // Destroy is deferred to the end of the frame, so the wall is deactivated first to
                // take it out of physics queries at once.
                wall.SetActive(false);
                UnityEngine.Object.Destroy(wall);
            }
        }

        /// <summary>
        /// Turns an axis that may carry a sign into non-negative weights, so that a dot product
        /// with bounds.size picks out that axis's size.
        /// </summary>
        private static Vector3 Abs(this Vector3 value) => new Vector3(Mathf.Abs(value.x),
            Mathf.Abs(value.y), Mathf.Abs(value.z));

        /// <summary>
        /// Runs the fixtures in order: umbrella variants, energy drink, drink cooking, flare gun,
        /// then the two healing items. Each throws through Require at its first failed assertion.
        /// Later fixtures reuse setState, finishCast and character from earlier ones.
        /// </summary>
        private static IEnumerator Run()
        {
            var checks = 0;
            var umbrellaVariants = 0;
            // Item.SetState is reached through reflection and called with an ItemState and a
            // Character, or null, to move items between held, backpack and ground.
            var setState = AccessTools.Method(typeof(Item), "SetState");
            // Items whose GameObject is in no valid scene are loaded prefab assets rather than
            // placed instances. Only those with a Parasol are tested, and the list is copied
            // before any spawning starts.
            foreach (var item in Resources.FindObjectsOfTypeAll<Item>().Where(i =>
                         !i.gameObject.scene.IsValid() && i.GetComponent<Parasol>() != null).ToArray())
            {
                GameObject spawnedRoot = null;
                try
                {
                    // Spawned by the resource path "0_Items/" plus the prefab name, at a fixed
                    // far-off point. The spawned root is destroyed in the finally block even if an
                    // assertion fails.
                    spawnedRoot = PhotonNetwork.Instantiate("0_Items/" + item.name,
                        new Vector3(930f, 2570f, 920f), Quaternion.identity, 0);
                    var spawned = spawnedRoot.GetComponent<Item>();
                    var parasol = spawnedRoot.GetComponent<Parasol>();
                    var presentation = spawnedRoot.GetComponent<UmbrellaPresentation>();
                    // The replacement must keep exactly one collider, and the item's main renderer
                    // must be the presentation surface. The following cast to MeshCollider depends
                    // on both.
                    checks = Require(presentation != null && spawned.colliders.Length == 1 &&
                                     spawned.mainRenderer == presentation.Surface, checks,
                        "Umbrella collision or interaction registration failed: " + item.name);
                    // If the single collider is not a MeshCollider, this throws
                    // InvalidCastException, which Observe reports as a FAIL.
                    var collider = (MeshCollider)spawned.colliders[0];
                    checks = Require(Item.TryGetItemFromCollider(collider, out var lookedUp) &&
                                     lookedUp == spawned, checks, "Umbrella pickup lookup is stale");

                    Physics.SyncTransforms();
                    // The closed width and mesh reference are stored so that opening can be judged
                    // against them.
                    var closedWidth = collider.bounds.size.x;
                    var closedMesh = collider.sharedMesh;
                    // Inactive children are included, so a disabled leftover collider passes the
                    // check but an enabled one fails.
                    checks = Require(spawnedRoot.GetComponentsInChildren<Collider>(true)
                        .All(c => c == collider || !c.enabled), checks,
                        "An old umbrella collider remains active");
                    // The ray starts 2 m above the bounds centre and points down with a 4 m reach,
                    // so it passes right through the closed collider.
                    checks = Require(collider.Raycast(new Ray(
                            collider.bounds.center + Vector3.up * 2f, Vector3.down), out _, 4f), checks,
                        "Closed umbrella cannot be hit");
                    ChestValidationCapture.Run(presentation.Surface.gameObject,
                        "Victory-Umbrella-closed", null, 6f, 640, 250, 1.8f);
                    // ToggleOpen is called through reflection so the game's own opening path runs.
                    // The realtime wait ignores timeScale while the animation plays.
                    AccessTools.Method(typeof(Parasol), "ToggleOpen").Invoke(parasol, null);
                    yield return new WaitForSecondsRealtime(0.4f);
                    Physics.SyncTransforms();
                    // The open canopy needs a different mesh and a width above three times the
                    // closed one. For example, a closed width of 0.2 requires more than 0.6 once
                    // open.
                    checks = Require(parasol.isOpen && collider.sharedMesh != closedMesh &&
                                     collider.bounds.size.x > closedWidth * 3f, checks,
                        "Native opening did not switch to the source canopy hitbox");
                    checks = Require(spawnedRoot.GetComponentsInChildren<Collider>(true)
                        .All(c => c == collider || !c.enabled), checks,
                        "Native animation restored an old umbrella collider");
                    ChestValidationCapture.Run(presentation.Surface.gameObject,
                        "Victory-Umbrella-open", null, 6f, 640, 1500, 1.8f);
                    // Closing again must bring back the exact folded mesh reference; one frame is
                    // allowed before that is checked.
                    AccessTools.Method(typeof(Parasol), "ToggleOpen").Invoke(parasol, null);
                    yield return null;
                    checks = Require(!parasol.isOpen && collider.sharedMesh == closedMesh, checks,
                        "Native closing did not restore its matching folded hitbox");

                    // Goes through held, stowed and dropped in that order, checking pickability,
                    // then collision, then physics.
                    setState.Invoke(spawned, new object[] { ItemState.Held, Character.localCharacter });
                    checks = Require(!spawned.IsInteractible(Character.localCharacter), checks,
                        "Held umbrella remained pickable");
                    setState.Invoke(spawned, new object[] { ItemState.InBackpack, null });
                    checks = Require(!collider.enabled, checks, "Stowed umbrella still collides");
                    setState.Invoke(spawned, new object[] { ItemState.Ground, null });
                    // On the ground the collider must be enabled, solid rather than a trigger, and
                    // the rigidbody must use gravity.
                    checks = Require(collider.enabled && spawned.rig.useGravity && !collider.isTrigger,
                        checks, "Dropped umbrella lost its new physics");
                    umbrellaVariants++;
                }
                finally
                {
                    if (spawnedRoot != null) PhotonNetwork.Destroy(spawnedRoot);
                }
            }
            // Every prefab in the loop must get through without throwing, and exactly two Parasol
            // prefabs must exist.
            checks = Require(umbrellaVariants == 2, checks, "Both native umbrella variants were not tested");

            // Single throws if no prefab, or more than one, has itemID 27, so the fixture fails
            // early rather than testing the wrong item.
            var drinkPrefab = Resources.FindObjectsOfTypeAll<Item>().Single(i =>
                !i.gameObject.scene.IsValid() && i.itemID == 27);
            // The first MeshCollider on the stock prefab, inactive ones included, serves as the
            // reference shape that the replacement hull is compared with.
            var oldCollider = drinkPrefab.GetComponentInChildren<MeshCollider>(true);
            GameObject drinkRoot = null;
            GameObject cooked = null;
            GameObject oldRoot = null;
            var character = Character.localCharacter;
            // Only actions that run when casting finishes and lower a status are kept. Their
            // status types are the ones the drinking step is expected to reduce.
            var drinkActions = drinkPrefab.GetComponents<Action_ModifyStatus>().Where(a =>
                a.OnCastFinished && a.changeAmount < 0f).ToArray();
            // The current value of each distinct status type is stored, so the outer finally can
            // put it back after the drink test changes it.
            var originalStatuses = drinkActions.Select(a => a.statusType).Distinct()
                .ToDictionary(t => t, t => character.refs.afflictions.GetCurrentStatus(t));
            var observedRays = 0;
            var bottleSourceHits = 0;
            var oldOnlyHits = 0;
try {
            // Rebuilds the reference collider alone at the drink's spawn point. Its prefab-local
            // position, relative rotation and world scale are reused. Since the drink spawns with
            // identity rotation, both shapes end up in the same space for the ray sweep.
            oldRoot = new GameObject("Private original Energy Drink collider");
            oldRoot.transform.position = new Vector3(944, 2580, 922) +
                drinkPrefab.transform.InverseTransformPoint(oldCollider.transform.position);
            oldRoot.transform.rotation = Quaternion.Inverse(drinkPrefab.transform.rotation) *
                oldCollider.transform.rotation;
            oldRoot.transform.localScale = oldCollider.transform.lossyScale;
            var oldShell = oldRoot.AddComponent<MeshCollider>();
            oldShell.sharedMesh = oldCollider.sharedMesh;
            oldShell.convex = oldCollider.convex;

            drinkRoot = PhotonNetwork.Instantiate("0_Items/" + drinkPrefab.name,
                new Vector3(944f, 2580f, 922f), Quaternion.identity, 0);
            // Made kinematic so the drink stays in place for the ray sweep. One frame passes
            // before its components are read.
            drinkRoot.GetComponent<Rigidbody>().isKinematic = true;
            yield return null;
            var item = drinkRoot.GetComponent<Item>();
            var presentation = drinkRoot.GetComponent<SlapJuicePresentation>();
            checks = Require(presentation != null && item.colliders.Length == 1 &&
                item.mainRenderer == presentation.Surface, checks,
                "Slap Juice body or pickup target is missing");
            var body = (MeshCollider)item.colliders[0];
            // The lookup from collider to item must resolve to this item, and the mesh name must
            // be SlapJuice_Collision.
            checks = Require(body.sharedMesh.name == "SlapJuice_Collision" &&
                Item.TryGetItemFromCollider(body, out var hitItem) && hitItem == item, checks,
                "Slap Juice lookup does not use the replacement hull");
            checks = Require(drinkRoot.GetComponentsInChildren<Collider>(true)
                .All(c => c == body || !c.enabled), checks,
                "An original drink collider remains enabled");
            item.rig.isKinematic = true;
            Physics.SyncTransforms();

            // The sweep area is the union of both axis-aligned boxes, so rays cover every point
            // that either shape occupies.
            var bounds = oldShell.bounds;
            bounds.Encapsulate(body.bounds);
            // For each axis a 17 by 17 grid of rays is cast, 289 per axis and 867 in total. Each
            // ray starts 1 m along the axis from the centre and points back with a 2 m reach. For
            // axis up the side is right and Cross gives minus forward, and Abs turns it into
            // forward so the z size is used. At x = 8 the factor x/16 minus 0.5 is 0, which is the
            // centre line.
            foreach (var axis in new[] { Vector3.up, Vector3.right, Vector3.forward })
            {
                var side = axis == Vector3.up ? Vector3.right : Vector3.up;
                var up = Vector3.Cross(axis, side);
                var sideExtent = Vector3.Dot(bounds.size, side.Abs());
                var upExtent = Vector3.Dot(bounds.size, up.Abs());
                for (var x = 0; x <= 16; x++) for (var y = 0; y <= 16; y++)
                {
                    var ray = new Ray(bounds.center + axis + side * sideExtent * (x / 16f - 0.5f) +
                        up * upExtent * (y / 16f - 0.5f), -axis);
                    observedRays++;
                    // RaycastAll returns every collider on the ray, so any other collider that
                    // still belongs to the drink item is caught, not only the nearest one.
                    var hits = Physics.RaycastAll(ray, 2f);
                    checks = Require(!hits.Any(h => h.collider != body &&
                        h.collider.GetComponentInParent<Item>() == item), checks,
                        "A Slap Juice ray selected a collider other than the replacement hull");
                    // Rays that touch the new hull count as source hits. Rays that touch only the
                    // reference shell count as old-only. Both must be above zero, which shows that
                    // the two shapes really differ.
                    if (hits.Any(h => h.collider == body)) bottleSourceHits++;
                    else if (hits.Any(h => h.collider == oldShell)) oldOnlyHits++;
                }
            }
            checks = Require(bottleSourceHits > 0 && oldOnlyHits > 0, checks,
                "Drink ray fixture did not distinguish the two bodies");
            // The reference shell is deactivated once the sweep ends; the finally block destroys
            // it.
            oldRoot.SetActive(false);
            ChestValidationCapture.Run(presentation.Surface.gameObject,
                "Slap-Juice-bottle", new Vector3(-0.5f, 0.15f, 1f), 6f, 1024, 1500, 0.4f);

            setState.Invoke(item, new object[] { ItemState.Held, character });
            checks = Require(!item.IsInteractible(character), checks, "Held Slap Juice remained pickable");
            setState.Invoke(item, new object[] { ItemState.InBackpack, null });
            checks = Require(!body.enabled, checks, "Stowed Slap Juice still collides");
            setState.Invoke(item, new object[] { ItemState.Ground, null });
            checks = Require(body.enabled && !item.rig.isKinematic && item.rig.useGravity, checks,
                "Dropped Slap Juice lost native physics");
            // Held again before the statuses are raised to 0.6, so the later consumption has
            // something measurable to reduce.
            setState.Invoke(item, new object[] { ItemState.Held, character });
            foreach (var type in originalStatuses.Keys) character.refs.afflictions.SetStatus(type, 0.6f, true);
            checks = Require(item.OnPrimaryFinishedCast != null && drinkActions.Length > 0, checks,
                "Native Energy Drink consumption callbacks are missing");
            var cuesPass = 0;
            // The counts that ValidateAction returns for the five bottle cues are added together
            // and must reach at least 19.
            foreach (var action in new[] { "SlapJuicePickup", "SlapJuiceEquip", "SlapJuiceImpact",
                         "SlapJuiceDrink", "SlapJuiceDiscard" })
            {
                cuesPass += FortniteCuePlayer.ValidateAction(action);
            }
            checks = Require(cuesPass >= 19, checks, "Original bottle sound graph leaves were lost");
            var feedback = item.GetComponent<ItemUseFeedback>();
            // The stock sound is read from the prefab, so the spawned instance's feedback can be
            // compared with an untouched reference.
            var stockSound = drinkPrefab.GetComponent<ItemUseFeedback>().sfxUsed;
            checks = Require(stockSound != null && feedback.sfxUsed == stockSound, checks,
                "Preparing the replacement bottle removed the stock drink completion sound");
            // After 0.35 s of real time, every playback source must be playing, have moved past
            // sample 0, and output to a mixer group.
            item.StartUsePrimary();
            var playback = presentation.DrinkPlayback;
            yield return new WaitForSecondsRealtime(0.35f);
            var voices = FortniteCuePlayer.PlaybackSources(playback);
            checks = Require(playback != null && playback.Active && voices.Length > 0 &&
                voices.All(v => v.isPlaying && v.timeSamples > 0 &&
                    v.outputAudioMixerGroup != null), checks,
                "Original drink PCM did not advance through PEAK's mixer");

            // The root moves 0.35 m to the right and two frames pass. The root must have moved
            // more than 0.3 m, and every voice must be within 0.01 m of it, which shows the audio
            // follows the bottle.
            var start = drinkRoot.transform.position;
            drinkRoot.transform.position = start + Vector3.right * 0.35f;
            yield return null;
            yield return null;
            var moved = Vector3.Distance(start, drinkRoot.transform.position) > 0.3f;
            var follows = voices.All(voice => voice != null && Vector3.Distance(
                voice.transform.position, drinkRoot.transform.position) < 0.01f);
            // Stowing must stop the playback. After the bottle is held again, the current
            // DrinkPlayback must not be active.
            setState.Invoke(item, new object[] { ItemState.InBackpack, null });
            var stopped = playback.Stopped && !playback.Active;
            setState.Invoke(item, new object[] { ItemState.Held, character });
            checks = Require(moved && follows && stopped && presentation.DrinkPlayback?.Active != true, checks,
                $"Slap Juice cast did not follow and stop on stow. " +
                $"Moved {moved}, follows {follows}, stopped {stopped}");
            // A fresh start is cancelled at once, and the playback captured between the two calls
            // must end up stopped and inactive.
            item.CancelUsePrimary();
            item.StartUsePrimary();
            var cancelled = presentation.DrinkPlayback;
            item.CancelUsePrimary();
            checks = Require(cancelled != null && cancelled.Stopped && !cancelled.Active, checks,
                "Cancelled drinking kept playing");
            item.StartUsePrimary();
            // Starts as stockSound, so the later check fails if the handler never runs. The
            // handler records which sound the feedback holds while the completion callback is
            // running.
            SFX_Instance heardByNativeCallback = stockSound;
            item.OnPrimaryFinishedCast += () => heardByNativeCallback = feedback.sfxUsed;
            var finishCast = AccessTools.Method(typeof(Item), "FinishCastPrimary");
            // FinishCastPrimary is called through reflection to complete the drink at once,
            // without waiting out the cast time.
            finishCast.Invoke(item, null);
            yield return null;
            yield return null;
            // During the callback the stock sound must be absent, and two frames later it must be
            // back in place.
            checks = Require(heardByNativeCallback == null && feedback.sfxUsed == stockSound, checks,
                "The admitted source cue should replace native feedback only within its completion");
            // A consumed drink must have its root, hull and visual surface all inactive.
            checks = Require(!drinkRoot.activeSelf && !body.gameObject.activeInHierarchy &&
                !presentation.Surface.gameObject.activeInHierarchy, checks,
                "Consumed Slap Juice left its visual or pickup hull active");
            // Each status must drop below 0.6 minus min(0.1, half of the change). A change of -0.1
            // gives a limit of 0.55, and a change of -0.5 is capped at 0.5.
            foreach (var action in drinkActions)
            {
                checks = Require(character.refs.afflictions.GetCurrentStatus(action.statusType) <
                    0.6f - Mathf.Min(0.1f, Mathf.Abs(action.changeAmount) * 0.5f), checks,
                    "Native drink status recovery failed: " + action.statusType);
            }

            // A second, fresh drink is spawned at the same point for the cooking test, since the
            // first one was consumed.
            cooked = PhotonNetwork.Instantiate("0_Items/" + drinkPrefab.name,
                new Vector3(944f, 2580f, 922f), Quaternion.identity, 0);
            yield return null;
            var cooking = cooked.GetComponent<ItemCooking>();
            var cookedItem = cooked.GetComponent<Item>();
            var cookedBottle = cooked.GetComponent<SlapJuicePresentation>();
            // The sharedMaterials array taken before cooking is used to detect whether cooking
            // swapped in new material instances.
            var cookedMaterials = cookedBottle.Surface.sharedMaterials;
            var originalTint = cookedMaterials[0].GetColor("_BaseColor");
            var liquid = cookedBottle.LiquidSurface.sharedMaterial;
            var originalLiquidColor = liquid.GetColor("_Color");
            var originalSecondary = liquid.GetColor("_Secondary");
            var originalFill = liquid.GetFloat("_Fill");
            var baseMap = cookedMaterials[1].GetTexture("_BaseMap");
            var normalMap = cookedMaterials[1].GetTexture("_BumpMap");
            // Single requires exactly one MeshRenderer named Cube with rendering forced off; its
            // material tint is checked after cooking.
            var label = cooked.GetComponentsInChildren<MeshRenderer>().Single(renderer =>
                renderer.forceRenderingOff && renderer.name == "Cube");
            var labelMaterial = label.sharedMaterial;
            var labelTint = labelMaterial.GetColor("_Tint");
            var spawn = cooked.GetComponents<Action_Spawn>().Single(action => action.OnConsumed);
            var drinkNutrition = cooked.GetComponents<Action_ApplyAffliction>();
            var nutritionEnabled = drinkNutrition.Select(action => action.enabled).ToArray();
            // Exercise PEAK's native age-1 outcome with its own nutrition and
            // discard actions.
            checks = Require(cooking.canBeCooked && cooking.timesCookedLocal == 0 &&
                baseMap != null && normalMap != null && !spawn.enabled &&
                nutritionEnabled.Count(enabled => enabled) == 1, checks,
                "The cooking fixture needs a fresh stock Energy Drink and its original maps and nutrition actions");
            // Waits up to 2 s of real time for the local cook count to change. The loop also ends
            // if the object has been destroyed, which the next check then reports.
            cooking.FinishCooking();
            var cookingDeadline = Time.unscaledTime + 2f;
            while (cooked != null && cooking.timesCookedLocal == 0 && Time.unscaledTime < cookingDeadline)
                yield return null;
            // The expected tint for a cook count of 1 comes from the game's own cook colour
            // function.
            var targetTint = ItemCooking.GetCookColor(1);
            var liveMaterials = cookedBottle.Surface.sharedMaterials;
            // After one cook the drink must still exist on the ground with a count of 1, both
            // locally and in its item data. The spawn action must now be enabled and the two
            // nutrition actions must have swapped their enabled flags. For example, true then
            // false before becomes false then true after.
            checks = Require(cooked != null && cookedItem.itemState == ItemState.Ground &&
                cooking.timesCookedLocal == 1 && cookedItem.GetData<IntItemData>(
                    DataEntryKey.TimeCooked).Value == 1 && spawn.enabled &&
                drinkNutrition.Length == 2 && drinkNutrition.Select(action => action.enabled)
                    .SequenceEqual(nutritionEnabled.Select(enabled => !enabled)), checks,
                "The first cook did not retain the drink and run the stock nutrition and discard changes");
            // Body slot 1 must be a new material with the same maps and the target tint, while the
            // original material stays white. The label's live tint must be its stock tint times
            // the target, while its original material stays unchanged.
            checks = Require(liveMaterials[1] != cookedMaterials[1] &&
                liveMaterials[1].GetTexture("_BaseMap") == baseMap &&
                liveMaterials[1].GetTexture("_BumpMap") == normalMap &&
                Vector4.Distance(liveMaterials[1].GetColor("_BaseColor"), targetTint) < 0.001f &&
                Vector4.Distance(cookedMaterials[1].GetColor("_BaseColor"), Color.white) < 0.001f &&
                Vector4.Distance(label.sharedMaterial.GetColor("_Tint"), labelTint * targetTint) < 0.001f &&
                Vector4.Distance(labelMaterial.GetColor("_Tint"), labelTint) < 0.001f, checks,
                "Native cooking did not preserve the Slap Juice body maps, color and original stock tint");
            // Slot 0, the glass, and all liquid inputs must match the values read before cooking.
            var liveLiquid = cookedBottle.LiquidSurface.sharedMaterial;
            checks = Require(Vector4.Distance(liveMaterials[0].GetColor("_BaseColor"), originalTint) < 0.001f &&
                liveMaterials[0].GetTexture("_BaseMap") == cookedMaterials[0].GetTexture("_BaseMap") &&
                Vector4.Distance(liveLiquid.GetColor("_Color"), originalLiquidColor) < 0.001f &&
                Vector4.Distance(liveLiquid.GetColor("_Secondary"), originalSecondary) < 0.001f &&
                Mathf.Approximately(liveLiquid.GetFloat("_Fill"), originalFill), checks,
                "Native cooking changed the bottle glass or the original liquid shader inputs");

            // The mix volume is set to zero so the drink cue is refused. The stored value is put
            // back in the inner finally.
            var savedMixVolume = FortniteAudio.MixVolume;
            try
            {
                FortniteAudio.MixVolume = 0f;
                setState.Invoke(cookedItem, new object[] { ItemState.Held, character });
                var cookedFeedback = cookedItem.GetComponent<ItemUseFeedback>();
                SFX_Instance fallbackSound = null;
                // Starts as null and is set inside the completion callback. It must equal the
                // stock sound, which shows the game's own sound stays in place when the source cue
                // is refused.
                cookedItem.OnPrimaryFinishedCast += () => fallbackSound = cookedFeedback.sfxUsed;
                cookedItem.StartUsePrimary();
                checks = Require(cookedBottle.DrinkPlayback == null, checks,
                    "A disabled source mix unexpectedly admitted drink audio");
                finishCast.Invoke(cookedItem, null);
                checks = Require(fallbackSound == stockSound &&
                    cookedFeedback.sfxUsed == stockSound, checks,
                    "Native drink completion lost its stock sound when the source cue was declined");
            }
            finally { FortniteAudio.MixVolume = savedMixVolume; }
}
finally {
            // Runs whether the drink fixtures passed or threw. Statuses go back to their stored
            // values. Unity's == treats destroyed objects as null, so objects that are already
            // gone are skipped.
            foreach (var type in originalStatuses.Keys)
                character.refs.afflictions.SetStatus(type, originalStatuses[type], true);
            if (drinkRoot != null) PhotonNetwork.Destroy(drinkRoot);
            if (cooked != null) PhotonNetwork.Destroy(cooked);
            if (oldRoot != null) UnityEngine.Object.Destroy(oldRoot);
}

            // Single requires exactly one prefab asset that has a Flare component.
            var flarePrefab = Resources.FindObjectsOfTypeAll<Item>().Single(i =>
                !i.gameObject.scene.IsValid() && i.GetComponent<Flare>() != null);
            var oldFlare = flarePrefab.GetComponentInChildren<MeshCollider>(true);
            GameObject flareRoot = null;
            GameObject oldFlareRoot = null;
            TrackNetworkedObject originalTracker = null;
            Item firedFlare = null;
            // The selected slot is stored so the finally block can equip it again. The first empty
            // slot with an ID below 3 receives the gun.
            var selectedSlot = character.refs.items.currentSelectedSlot;
            var emptySlot = character.player.itemSlots.FirstOrDefault(
                slot => slot.itemSlotID < 3 && slot.IsEmpty());
            // True while the gun sits in the test slot, so the finally block knows whether to
            // empty that slot.
            var flareSlotUsed = false;
            var launchSpeed = 0f;
            var flareRays = 0;
            var sourceFlareHits = 0;
            var oldOnlyFlareHits = 0;
try {
            // Same reference-shell setup as for the drink, placed at the flare's own spawn point.
            oldFlareRoot = new GameObject("Private original rescue flare collider");
            oldFlareRoot.transform.position = new Vector3(954f, 2580f, 932f) +
                flarePrefab.transform.InverseTransformPoint(oldFlare.transform.position);
            oldFlareRoot.transform.rotation = Quaternion.Inverse(flarePrefab.transform.rotation) *
                oldFlare.transform.rotation;
            oldFlareRoot.transform.localScale = oldFlare.transform.lossyScale;
            var oldFlareShell = oldFlareRoot.AddComponent<MeshCollider>();
            oldFlareShell.sharedMesh = oldFlare.sharedMesh;
            oldFlareShell.convex = oldFlare.convex;

            flareRoot = PhotonNetwork.Instantiate("0_Items/" + flarePrefab.name,
                new Vector3(954f, 2580f, 932f), Quaternion.identity, 0);
            flareRoot.GetComponent<Rigidbody>().isKinematic = true;
            yield return null;
            var item = flareRoot.GetComponent<Item>();
            var presentation = flareRoot.GetComponent<FireworkFlarePresentation>();
            checks = Require(presentation != null && item.colliders.Length == 1 &&
                item.mainRenderer == presentation.Surface, checks,
                "Firework Flare Gun body or interaction target is missing");
            var body = (MeshCollider)item.colliders[0];
            checks = Require(body.sharedMesh.name == "FireworkFlareGun_Collision" &&
                Item.TryGetItemFromCollider(body, out var hitItem) && hitItem == item, checks,
                "Flare-gun pickup lookup is stale");
            checks = Require(flareRoot.GetComponentsInChildren<Collider>(true)
                .All(c => c == body || !c.enabled), checks,
                "Original rod collision remains enabled");
            item.rig.isKinematic = true;
            Physics.SyncTransforms();

            var bounds = oldFlareShell.bounds;
            bounds.Encapsulate(body.bounds);
            // Sample the exact union of both collider AABBs and repeat it from
            // all three axes.
            foreach (var axis in new[] { Vector3.up, Vector3.right, Vector3.forward })
            {
                var side = axis == Vector3.up ? Vector3.right : Vector3.up;
                var up = Vector3.Cross(axis, side);
                var sideExtent = Vector3.Dot(bounds.size, side.Abs());
                var upExtent = Vector3.Dot(bounds.size, up.Abs());
                for (var x = 0; x <= 16; x++) for (var y = 0; y <= 16; y++)
                {
                    var ray = new Ray(bounds.center + axis + side * sideExtent * (x / 16f - 0.5f) +
                        up * upExtent * (y / 16f - 0.5f), -axis);
                    flareRays++;
                    // Each collider is tested on its own. For rays that touch only the reference
                    // shell, RaycastAll must show that no collider belonging to the gun is hit.
                    if (body.Raycast(ray, out _, 2f)) sourceFlareHits++;
                    else if (oldFlareShell.Raycast(ray, out _, 2f))
                    {
                        oldOnlyFlareHits++;
                        checks = Require(!UnityEngine.Physics.RaycastAll(ray, 2f)
                            .Any(h => h.collider.GetComponentInParent<Item>() == item), checks,
                            "Empty original flare space still selects the gun");
                    }
                }
            }
            checks = Require(sourceFlareHits > 0 && oldOnlyFlareHits > 0, checks,
                "Flare ray fixture did not distinguish the source gun from the rod");
            // The reference shell is deactivated once the sweep ends; the finally block destroys
            // it.
            oldFlareRoot.SetActive(false);
            ChestValidationCapture.Run(presentation.Surface.gameObject,
                "Firework-Flare-Gun", new Vector3(0.8f, 0.35f, -1f), 6f, 640, 1500, 0.5f);

            setState.Invoke(item, new object[] { ItemState.Held, character });
            checks = Require(!item.IsInteractible(character), checks, "Held flare gun remained pickable");
            setState.Invoke(item, new object[] { ItemState.InBackpack, null });
            checks = Require(!body.enabled, checks, "Stowed flare gun still collides");
            setState.Invoke(item, new object[] { ItemState.Ground, null });
            checks = Require(body.enabled && !item.rig.isKinematic && item.rig.useGravity, checks,
                "Dropped flare gun lost its source collision or native physics");
            // Unlike the drink's threshold, the two firing cues must return exactly 15 and 6.
            checks = Require(FortniteCuePlayer.ValidateAction("FireworkFlareFire") == 15 &&
                FortniteCuePlayer.ValidateAction("FireworkFlareFireFirstPerson") == 6, checks,
                "Original source flare firing sound leaves are missing");

            // Fails before pickup if no low slot is free, so the inventory is not touched.
            checks = Require(emptySlot != null, checks, "Firing fixture requires an empty inventory slot");
            // After pickup the ground object is no longer this fixture's to destroy. The slot is
            // tracked through flareSlotUsed instead, and flareRoot is cleared.
            item.RequestPickup(character.refs.view);
            checks = Require(!emptySlot.IsEmpty() && emptySlot.prefab.itemID == flarePrefab.itemID, checks,
                "Native pickup did not store the flare gun");
            flareSlotUsed = true;
            flareRoot = null;
            // The slot is equipped only if it is not already selected. The 0.7 s realtime wait
            // lets equipping finish before the held instance is read.
            if (character.refs.items.currentSelectedSlot.IsNone ||
                character.refs.items.currentSelectedSlot.Value != emptySlot.itemSlotID)
            {
                character.refs.items.EquipSlot(Optionable<byte>.Some(emptySlot.itemSlotID));
            }
            yield return new WaitForSecondsRealtime(0.7f);
            item = character.data.currentItem;
            checks = Require(item != null && item.itemID == flarePrefab.itemID && item.CanUsePrimary(), checks,
                "Native equip did not produce a loaded gun");
            flareRoot = item.gameObject;
            presentation = item.GetComponent<FireworkFlarePresentation>();
            // The mesh reference is taken before firing. triangles holds three indices per
            // triangle, so the later difference of 1224 means 408 triangles are removed.
            var sharedMesh = presentation.Surface.sharedMesh;

            // A snapshot of every item, so the fired flare can be found as the single new item
            // with the flare's ID.
            var before = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).ToHashSet();
            var muzzle = presentation.MuzzlePosition;
            CheckFlareMuzzleObstruction(character, muzzle);
            var launchDirection = character.data.lookDirection.normalized;
            var baseVelocity = item.rig.linearVelocity;
            // The expected launch is the gun's velocity plus the look direction times half of
            // maxThrowForce times the prefab multiplier. With a force of 20 and a multiplier of 1,
            // that adds 10 m/s.
            var launchVelocity = baseVelocity + launchDirection * (character.refs.items.maxThrowForce * 0.5f *
                flarePrefab.throwForceMultiplier);
            // Start and Continue are called in the same frame, and Single below requires that this
            // produced exactly one new flare.
            item.StartUsePrimary();
            item.ContinueUsePrimary();

            firedFlare = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(candidate =>
                candidate.itemID == flarePrefab.itemID && !before.Contains(candidate));
            checks = Require(firedFlare.GetComponent<FireworkFlarePresentation>() == null &&
                firedFlare.GetData<BoolItemData>(DataEntryKey.Lit).Value && !firedFlare.IsInteractible(character),
                checks, "Firing did not produce a separate, lit native flare");
            // The flare must begin within 0.015 m of the muzzle, and its velocity within 0.02 of
            // the expected value with gravity on.
            checks = Require(Vector3.Distance(firedFlare.rig.position, muzzle) < 0.015f, checks,
                "Launched flare did not start at the muzzle");
            checks = Require(Vector3.Distance(firedFlare.rig.linearVelocity, launchVelocity) < 0.02f &&
                firedFlare.rig.useGravity, checks,
                "Launched flare did not use full-charge native throw velocity and gravity");
            // Measure the flare's own impulse so normal Photon apparent motion
            // cannot be mistaken for throw velocity.
            var flareImpulse = firedFlare.rig.linearVelocity - baseVelocity;
            // Reported in the PASS summary as the measured launch speed.
            launchSpeed = flareImpulse.magnitude;
            // After firing, the gun must still be the current item and spent. Its slot data must
            // hold an Ammo entry equal to 0, and its mesh must be 408 triangles smaller.
            checks = Require(character.data.currentItem == item && presentation.Spent &&
                !item.CanUsePrimary() && emptySlot.data.TryGetDataEntry<OptionableIntItemData>(
                    DataEntryKey.Ammo, out var ammo) && ammo.HasData && ammo.Value == 0 &&
                sharedMesh.triangles.Length - presentation.Surface.sharedMesh.triangles.Length == 1224,
                checks, "Firing did not leave the equipped gun empty and save its spent state");
            // After 0.35 s the gun must be unlit and untracked, and it must be droppable but not
            // pocketable.
            yield return new WaitForSecondsRealtime(0.35f);
            checks = Require(!item.GetData<BoolItemData>(DataEntryKey.Lit).Value &&
                item.GetComponent<TrackableNetworkObject>().currentTracker == null &&
                !item.UIData.canPocket && item.UIData.canDrop, checks,
                "Spent gun burns, can be pocketed or cannot be discarded");

            // The tracker is kept outside the try, so the finally block can destroy it if the
            // check ends early.
            var flareNetwork = firedFlare.GetComponent<TrackableNetworkObject>();
            originalTracker = flareNetwork.currentTracker;
            checks = Require(originalTracker != null && originalTracker.trackedObject == flareNetwork &&
                Vector3.Distance(firedFlare.rig.position, muzzle) > 0.25f, checks,
                "The lit flare did not travel with its native smoke tracker");
            // A scene capture is taken only when a graphics device is rendering.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) LabSceneCapture.Run(null, "flare-shot");
            var playback = presentation.FirePlayback;
            var voices = FortniteCuePlayer.PlaybackSources(playback);
            checks = Require(playback != null && playback.Active && voices.Length > 0 &&
                voices.All(v => v.isPlaying && v.timeSamples > 0 && v.outputAudioMixerGroup != null), checks,
                "Original flare shot did not advance through PEAK's audio mixer");
            // Lighting the held gun again must not spawn a second flare or start a new fire
            // playback.
            item.GetComponent<Flare>().LightFlare();
            checks = Require(presentation.FirePlayback == playback &&
                UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                    .Count(candidate => candidate.itemID == flarePrefab.itemID && !before.Contains(candidate)) == 1,
                checks, "Repeated use launched another flare or replayed the firing cue");

            // The game's own drop RPC is sent to all clients with the slot's data, so the dropped
            // gun carries the spent state with it.
            character.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All,
                0f, emptySlot.itemSlotID, item.transform.position, Vector3.zero,
                item.transform.rotation, emptySlot.data, false);
            flareSlotUsed = false;
            // The dropped gun is found as the presentation that is neither the held one nor an
            // item from the snapshot taken before firing.
            var droppedPresentation = UnityEngine.Object.FindObjectsByType<FireworkFlarePresentation>(
                FindObjectsSortMode.None).Single(candidate => candidate != presentation &&
                    !before.Contains(candidate.GetComponent<Item>()));
            flareRoot = droppedPresentation.gameObject;
            var droppedGun = droppedPresentation.GetComponent<Item>();
            checks = Require(emptySlot.IsEmpty() && droppedPresentation.Spent &&
                !droppedGun.CanUsePrimary() && droppedGun.itemState == ItemState.Ground &&
                droppedGun.rig.useGravity && droppedGun.colliders[0].enabled, checks,
                "Native drop did not leave a physical, empty gun on the ground");

            // flareSlotUsed follows the real slot state, so the finally block empties the slot
            // only when the pickup actually filled it.
            droppedGun.RequestPickup(character.refs.view);
            flareSlotUsed = !emptySlot.IsEmpty();
            checks = Require(flareSlotUsed, checks, "Native pickup could not recover the spent gun");
            flareRoot = null;
            yield return new WaitForSecondsRealtime(0.25f);
            var recovered = character.data.currentItem;
            checks = Require(recovered != null && recovered.itemID == flarePrefab.itemID, checks,
                "Recovered gun was not equipped");
            flareRoot = recovered.gameObject;
            checks = Require(recovered.GetComponent<FireworkFlarePresentation>().Spent &&
                !recovered.CanUsePrimary(), checks,
                "Picking up the spent gun reloaded it");
            // After the flare is destroyed and 0.6 s pass, Unity's == makes the stored tracker
            // compare as null once it has been destroyed too.
            PhotonNetwork.Destroy(firedFlare.gameObject);
            firedFlare = null;
            yield return new WaitForSecondsRealtime(0.6f);
            checks = Require(originalTracker == null, checks,
                "Native smoke tracker outlived its destroyed flare");
}
finally {
            // Cleanup order: spawned objects are destroyed, the test slot is emptied if it is
            // filled, the stored slot is equipped again, and leftover tracker and reference shell
            // objects are destroyed.
            if (flareRoot != null) PhotonNetwork.Destroy(flareRoot);
            if (firedFlare != null) PhotonNetwork.Destroy(firedFlare.gameObject);
            if (flareSlotUsed) character.player.EmptySlot(Optionable<byte>.Some(emptySlot.itemSlotID), true);
            character.refs.items.EquipSlot(selectedSlot);
            if (originalTracker != null) UnityEngine.Object.Destroy(originalTracker.gameObject);
            if (oldFlareRoot != null) UnityEngine.Object.Destroy(oldFlareRoot);
}

            // Each entry gives the prefab name, the ground mesh name, the held mesh name, the cue
            // action and the capture label, in the order that the tuple below unpacks them.
            var healingPrefabs = new[]
            {
                ("Cure-All", "SM_ChugJug", "Chug_Jug_Gadget", "ChugJugDrink", "Chug-Jug"),
                ("FirstAidKit", "MedKit", "FNBR_First_Aid_Kit_Gadget_LOD0", "MedKitApply", "Fortnite-Med-Kit")
            };
            // Read once, so both healing items either get captured or are both skipped.
            var observeHealing = LabSceneCapture.ShowChanges;
            for (var typeIndex = 0; typeIndex < healingPrefabs.Length; typeIndex++)
            {
                var (prefabName, groundMesh, heldMesh, cueAction,
                        captureLabel) = healingPrefabs[typeIndex];
                GameObject healingRoot = null;
                try
                {
                    healingRoot = PhotonNetwork.Instantiate("0_Items/" + prefabName,
                        new Vector3(945f, 2580f, 922f), Quaternion.identity, 0);
                    yield return null;
                    var healing = healingRoot.GetComponent<Item>();
                    var healingView = healingRoot.GetComponent<FortniteHealingPresentation>();
                    // In the ground state the surface must be a MeshRenderer whose MeshFilter
                    // holds the named ground mesh.
                    checks = Require(healingView != null && healingView.Surface is MeshRenderer &&
                        healing.mainRenderer == healingView.Surface &&
                        ((MeshFilter)healingView.Surface.GetComponent(typeof(MeshFilter))).sharedMesh.name ==
                            groundMesh, checks,
                        prefabName + " did not load its original ground mesh");
                    var healingColliders = healing.colliders.ToArray();
                    checks = Require(healingColliders.Length > 0 && healingColliders.All(body =>
                        Item.TryGetItemFromCollider(body, out var candidate) && candidate == healing), checks,
                        prefabName + " lost its native pickup collision");
                    checks = Require(healing.GetComponents<ItemAction>().Any(action =>
                        action.OnCastFinished), checks, prefabName + " lost its native use action");
                    setState.Invoke(healing, new object[] { ItemState.Held, character });
                    // Once held, the surface must become a skinned renderer with the named held
                    // mesh and at least 7 bones, and a use pose must be available.
                    checks = Require(healingView.Surface is SkinnedMeshRenderer animatedSurface &&
                        animatedSurface.sharedMesh.name == heldMesh && animatedSurface.bones.Length >= 7 &&
                        healing.mainRenderer == animatedSurface &&
                        healingView.HasUsePose, checks,
                        prefabName + " did not load its original animated held prop");
                    checks = Require(FortniteCuePlayer.ValidateAction(cueAction) == 1, checks,
                        prefabName + " lost its original use cue");
                    if (observeHealing)
                        CaptureHealingProp((SkinnedMeshRenderer)healingView.Surface, captureLabel + "-equipped");
                    healing.StartUsePrimary();
                    var healingPlayback = healingView.UsePlayback;
                    var healingUseDeadline = Time.unscaledTime + 5f;
                    // ContinueUsePrimary is pumped once per frame until castProgress reaches 0.42
                    // or 5 s of real time pass. If time runs out, the playback check below decides
                    // the result.
                    while (healing.castProgress < 0.42f && Time.unscaledTime < healingUseDeadline)
                    {
                        healing.ContinueUsePrimary();
                        yield return null;
                    }
                    var healingVoices = FortniteCuePlayer.PlaybackSources(healingPlayback);
                    checks = Require(healingPlayback != null && healingPlayback.Active &&
                        healingVoices.Any(voice => voice.isPlaying && voice.timeSamples > 0 &&
                            voice.outputAudioMixerGroup != null), checks,
                        prefabName + " did not play through the native mixer");
                    // Only the Cure-All has the two drip layers, and both layers must have live
                    // particles.
                    if (prefabName == "Cure-All")
                    {
                        checks = Require(healingView.JugDrips != null && healingView.JugDrips.HasOutput &&
                            healingView.JugDrips.BlueLive > 0 && healingView.JugDrips.GreenLive > 0, checks,
                            "Drinking the jug did not emit both source drip layers");
                    }
                    if (observeHealing) CaptureHealingUse(healing, healingView, captureLabel + "-in-use");
                    // Stowing must stop the use playback, disable every native collider and turn
                    // off any drip output.
                    setState.Invoke(healing, new object[] { ItemState.InBackpack, null });
                    checks = Require(!healingPlayback.Active && healingPlayback.Stopped &&
                        healingColliders.All(body => !body.enabled) &&
                        (healingView.JugDrips == null || !healingView.JugDrips.HasOutput), checks,
                        prefabName + " stow did not stop use and disable the native collision");
                    healing.CancelUsePrimary();
                    setState.Invoke(healing, new object[] { ItemState.Ground, null });
                    // After the drop, the colliders must be the same ones in the same order, all
                    // enabled. Gravity must be on and the ground mesh back in place.
                    checks = Require(healing.colliders.SequenceEqual(healingColliders) &&
                        healingColliders.All(body => body.enabled) && healing.rig.useGravity &&
                        ((MeshFilter)healingView.Surface.GetComponent(typeof(MeshFilter)))
                            .sharedMesh.name == groundMesh, checks,
                        prefabName + " drop did not restore the original ground mesh and native physics");
                }
                finally
                {
                    if (healingRoot != null) PhotonNetwork.Destroy(healingRoot);
                }
            }

            // Only reached when every fixture has passed. The summary reports the totals for
            // checks, rays and hits, and the measured flare speed.
            LabItemSwapCheck._result = $"PASS source item swaps: {umbrellaVariants} native umbrella variants, " +
                $"Slap Juice, Firework Flare Gun, Chug Jug and Med Kit, {checks} checks; " +
                $"drink {observedRays} rays/{bottleSourceHits} source hits/{oldOnlyHits} old-only misses, " +
                $"flare {flareRays} rays/{sourceFlareHits} source hits/{oldOnlyFlareHits} old-only misses; " +
                $"matched collision, native toggles, held/stow/drop, drink consumption/status recovery and " +
                $"first-cook body tint, source audio, solid muzzle obstruction and trigger clearance, " +
                $"one lit flare at {launchSpeed:F2} m/s (native full throw), " +
                $"empty gun retained and dropped.";
        }
    }
}
