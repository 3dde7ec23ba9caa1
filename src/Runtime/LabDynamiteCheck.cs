/*
 * Runs a scripted in-game check of the stock Dynamite item in an offline, muted Airport scene. It
 * spawns Dynamite and checks its model, materials, pickup, first-person framing and hand grips. It
 * then waits for the held stick to light, checks the fuse and warning audio cues, throws it, and
 * waits for exactly one explosion. Last, it forces a cook on a second stick and checks the tint
 * and the heat-triggered blast. Start launches Run inside Observe, which turns any thrown
 * exception into a FAIL string that Probe reports. Two Harmony patches count explosions only for
 * the objects Run stores in the shared statics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// All state is static, so only one check can run at a time; Start rejects a second call while
    /// the result is still "PENDING".
    /// </summary>
    internal static class LabDynamiteCheck
    {
        /// <summary>
        /// Null until Start runs, "PENDING" while Run is in progress, then a "PASS …" summary from
        /// Run or a "FAIL …" text from Observe.
        /// </summary>
        private static string _result;
        /// <summary>
        /// The thrown Dynamite whose RPC_Explode the StockExplosion patch counts; any other
        /// instance is ignored by reference comparison.
        /// </summary>
        private static Dynamite _observed;
        /// <summary>
        /// Reset to zero right after the throw; the heat stage later checks that it is still 1, so
        /// the cook blast must not have added to it.
        /// </summary>
        private static int _explosions;
        /// <summary>
        /// Shared with the CookingExplodeImpl patch: Item selects the watched ItemCooking,
        /// CheckTint runs just before its blast, Error keeps any failure out of game code, Blasts
        /// counts completed calls, and Tier records CookedAmount at blast time.
        /// </summary>
        private static (ItemCooking Item, Action CheckTint, Exception Error, int Blasts, int Tier) _heat;

        /// <summary>
        /// Refuses to start unless there is a local character in Photon offline mode in the
        /// "Airport" scene with a real graphics device. It returns at once, and the outcome is read
        /// later through Probe.
        /// </summary>
        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            if (_result is "PENDING" || Character.localCharacter == null || !Photon.Pun.PhotonNetwork.OfflineMode
                || SceneManager.GetActiveScene().name != "Airport" || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("Use the private muted graphics Airport.");
            }

            // Set before the coroutine starts so that a repeated Start hits the guard above and
            // Probe reports pending instead of null.
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run()));
            return "STARTED original Dynamite and native timed and heat-triggered lifecycle";
        }

        /// <summary>
        /// A null result means Start never got past its guard, which is reported here as a failure.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL Dynamite check was not started";

        /// <summary>
        /// Steps the inner enumerator by hand because C# does not allow a yield inside a try that
        /// has a catch. An exception from MoveNext ends the loop and becomes the FAIL result. The
        /// using disposes Run when the loop exits.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            using (run as IDisposable)
            {
                while (true)
                {
                    try
                    {
                        if (!run.MoveNext())
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        _result = "FAIL native Dynamite: " + e;
                        break;
                    }

                    // Passes the inner yield instruction through unchanged, so WaitForFixedUpdate
                    // and WaitForSecondsRealtime inside Run still take effect.
                    yield return run.Current;
                }
            }
        }

        /// <summary>
        /// Every failed assertion is turned into an exception, which Observe reports as "FAIL
        /// native Dynamite: …" and which ends Run through its finally block.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// A held item must show a skinned "TNT_Bundle" mesh, and a ground item must show a static
        /// "SM_TNT_Bundle" through a MeshFilter. In both cases the presentation surface must be the
        /// item's mainRenderer, active and not force-hidden. Its material must pass the source
        /// check and carry three 512×512 Texture2D maps. Both spark emitters must sit within 2 cm
        /// and 3.5 cm of the presentation wick point.
        /// </summary>
        private static void CheckSurface(Item item, Dynamite dynamite, bool held)
        {
            Check(item.TryGetComponent(out DynamitePresentation presentation), "Original Dynamite model is missing");
            Renderer surface = presentation.Surface;
            // If the surface is not of the expected renderer kind, the mesh is null and the check
            // below fails rather than throwing a cast error.
            Mesh mesh = held
                ? (surface as SkinnedMeshRenderer)?.sharedMesh
                : surface.GetComponent<MeshFilter>()?.sharedMesh;
            Check(mesh != null && mesh.name == (held ? "TNT_Bundle" : "SM_TNT_Bundle")
                && surface == item.mainRenderer && surface.gameObject.activeInHierarchy && !surface.forceRenderingOff,
                "Native item is showing the wrong original Dynamite model");
            Material material = surface.sharedMaterial;
            Check(ChestSourceMaterials.IsSourceSurface(material)
                && new[] { "_BaseMap", "_BumpMap", "_SpecGlossMap" }.All(key =>
                    material.GetTexture(key) is Texture2D and { width: 512, height: 512 }),
                "Original 512-pixel Dynamite material inputs are missing");
            Check(Vector3.Distance(presentation.Wick, dynamite.sparks.transform.position) < 0.02f
                && Vector3.Distance(presentation.Wick, dynamite.sparksPhotosensitive.transform.position) < 0.035f,
                "Native lit wick particles are detached from the original wick");
        }

        /// <summary>
        /// A stock source counts as silenced only when it will not auto-play, has no clip and is
        /// not playing.
        /// </summary>
        private static bool IsSilentNativeSource(AudioSource source)
            => !source.playOnAwake && source.clip == null && !source.isPlaying;

        /// <summary>
        /// Requires the playback to be active with exactly count voices, each playing, past sample
        /// zero (so actually advancing) and routed to a mixer group. The voices are returned so
        /// callers can check clip names and loop flags.
        /// </summary>
        private static AudioSource[] SourceVoices(FortniteCuePlayer.CuePlayback playback, int count)
        {
            AudioSource[] sources = FortniteCuePlayer.PlaybackSources(playback);
            Check(playback?.Active == true && sources.Length == count
                && sources.All(source => source.isPlaying && source.timeSamples > 0 && source.outputAudioMixerGroup != null),
                "Original " + (playback?.Action ?? "Dynamite") + " audio is not advancing through PEAK's SFX mixer");
            return sources;
        }

        /// <summary>
        /// The burst must report four muted stock voices, a disabled one-shot component and only
        /// silent child sources. Its cue must have exactly two voices: one clip starting
        /// "TNT_Explode_Close_" and one starting "TNT_Explode_Distant_", neither looping. Single
        /// throws when a prefix matches zero or two voices, which also ends as a FAIL. Returns
        /// "close+distant" clip names for the PASS text.
        /// </summary>
        private static string BlastLayers(DynamiteExplosionAudioProof burst)
        {
            Check(burst.MutedStockVoices == 4 && !burst.GetComponent<SFX_PlayOneShot>().enabled
                && burst.GetComponentsInChildren<AudioSource>(true).All(IsSilentNativeSource),
                "Stock blast or debris audio remained audible beside the original cue");
            AudioSource[] sources = SourceVoices(burst.Playback, 2);
            AudioSource close = sources.Single(source => source.clip.name.StartsWith("TNT_Explode_Close_", StringComparison.Ordinal));
            AudioSource distant = sources.Single(source => source.clip.name.StartsWith("TNT_Explode_Distant_", StringComparison.Ordinal));
            Check(sources.All(source => !source.loop), "One-shot original blast layers remained set to loop");
            return close.clip.name + "+" + distant.clip.name;
        }

        /// <summary>
        /// Called before cooking, it records the untouched state: the source material, and the
        /// hidden stock renderer's material and _Tint. It requires the source _BaseColor to be
        /// white and zero local cooks. It returns a closure that the Harmony Prefix runs just
        /// before the cook explosion, when the tint must already be applied.
        /// </summary>
        private static Action CaptureNativeCookTint(ItemCooking cooking, Renderer source)
        {
            // Searches active MeshRenderers first, then SkinnedMeshRenderers including inactive
            // ones; the first hidden renderer whose material has a _Tint property is taken as the
            // stock cook target.
            Renderer native = cooking.GetComponentsInChildren<MeshRenderer>().Cast<Renderer>()
                .Concat(cooking.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                .FirstOrDefault(renderer => renderer.forceRenderingOff && renderer.sharedMaterial != null
                    && renderer.sharedMaterial.HasProperty("_Tint"));
            Check(native != null, "The original Dynamite cook renderer is missing");
            Material originalSourceMaterial = source.sharedMaterial;
            Material originalStockMaterial = native.sharedMaterial;
            Color originalStockTint = originalStockMaterial.GetColor("_Tint");
            Check(Vector4.Distance(originalSourceMaterial.GetColor("_BaseColor"), Color.white) < 0.001f
                && cooking.timesCookedLocal == 0,
                "The untouched Dynamite source material or native cook state differs");

            // The texture objects are kept so the closure can prove the cooked material reuses the
            // same maps in the same order.
            string[] mapNames = { "_BaseMap", "_BumpMap", "_SpecGlossMap" };
            Texture[] maps = mapNames.Select(name => originalSourceMaterial.GetTexture(name)).ToArray();

            // The source renderer must now hold a material whose _BaseColor equals the first-cook
            // colour, while the original material stays white, so the tint went onto a separate
            // material. ItemCooking's private renderers array must include the stock renderer. Its
            // tint must equal the old tint times the cook colour component by component; for
            // example (0.8,0.8,0.8,1) × (0.5,0.4,0.3,1) gives (0.4,0.32,0.24,1). The shared stock
            // material itself must stay unchanged.
            return () =>
            {
                Color expected = ItemCooking.GetCookColor(1);
                Material cookedSourceMaterial = source.sharedMaterial;
                Check(Vector4.Distance(cookedSourceMaterial.GetColor("_BaseColor"), expected) < 0.001f
                    && Vector4.Distance(originalSourceMaterial.GetColor("_BaseColor"), Color.white) < 0.001f
                    && mapNames.Select(name => cookedSourceMaterial.GetTexture(name)).SequenceEqual(maps),
                    "Native cook tint did not reach the original Dynamite maps on a private material");
                Check(AccessTools.Field(typeof(ItemCooking), "renderers").GetValue(cooking) is Renderer[] cookRenderers
                    && cookRenderers.Contains(native), "Native cooking did not select the stock renderer " + native.name);
                Color expectedStock = originalStockTint * expected;
                Color stockTint = native.sharedMaterial.GetColor("_Tint");
                Check(Vector4.Distance(stockTint, expectedStock) < 0.001f,
                    $"Native cook tint on {native.name} was {stockTint:F3}. Expected {expectedStock:F3} from {originalStockTint:F3}");
                Color sharedStockTint = originalStockMaterial.GetColor("_Tint");
                Check(Vector4.Distance(sharedStockTint, originalStockTint) < 0.001f, $"Cooking changed the shared stock material {originalStockMaterial.name} from {originalStockTint:F3} to {sharedStockTint:F3}");
            };
        }

        /// <summary>
        /// False while the character is airborne, not fully conscious, warping, crouching or
        /// climbing. It is also false with ragdoll control below 0.95, average speed at or above
        /// 0.4 m/s (0.16 squared), while spectating, or while the tool camera is active. Otherwise
        /// the camera must be within 0.25 m of a point one unit up and half a unit back in head
        /// space. It must also face world +Z with its up near world up, each within about 5 degrees
        /// (dot ≥ 0.996).
        /// </summary>
        private static bool NativeFirstPersonReady(Character scout, Camera camera)
        {
            if (!scout.data.isGrounded || !scout.data.fullyConscious || scout.warping || scout.data.isCrouching
                || scout.data.isClimbingAnything || scout.data.currentRagdollControll < 0.95f
                || scout.data.avarageVelocity.sqrMagnitude >= 0.16f || MainCameraMovement.IsSpectating
                || ToolCameraRig.IsActive)
            {
                return false;
            }

            Vector3 eyes = scout.refs.ragdoll.partDict[BodypartType.Head].transform
                .TransformPoint(Vector3.up - Vector3.forward * 0.5f);
            return Vector3.SqrMagnitude(camera.transform.position - eyes) < 0.0625f
                && Vector3.Dot(camera.transform.forward, Vector3.forward) >= 0.996f
                && Vector3.Dot(camera.transform.up, Vector3.up) >= 0.996f;
        }

        /// <summary>
        /// Diagnostic text appended to pose-related failure messages.
        /// </summary>
        private static string DescribeNativePose(Character scout, Camera camera)
            => $"Scout {scout.Center:F3}, grounded={scout.data.isGrounded}, ragdoll control={scout.data.currentRagdollControll:F3}, " +
               $"velocity={scout.data.avarageVelocity:F3}, look={scout.data.lookValues:F2}, " +
               $"camera {camera.transform.position:F3} forward={camera.transform.forward:F3}";

        /// <summary>
        /// Places the main camera ahead of and beside the character, looking back at a point 45% of
        /// the way from 0.2 m below the head to the held item's bounds centre. It captures one
        /// frame with the body revealed and returns the saved path. The finally block restores the
        /// camera pose even if the capture throws.
        /// </summary>
        private static string CaptureScout(Character scout, Renderer surface)
        {
            Camera camera = MainCamera.instance.GetComponent<Camera>();
            Vector3 originalPosition = camera.transform.position;
            Quaternion originalRotation = camera.transform.rotation;
            // Forward is flattened to the horizontal, so camera pitch does not change the offset
            // height; Cross(up, forward) gives the horizontal right-hand direction.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 target = Vector3.Lerp(scout.Head - Vector3.up * 0.2f, surface.bounds.center, 0.45f);
            Vector3 position = target + forward * 2.0f + side * 0.8f + Vector3.up * 0.12f;
            try
            {
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position, Vector3.up));
                using (ToolCameraRig.RevealBodyForCamera(scout))
                {
                    LabSceneCapture.Run(camera, "dynamite-held-scout");
                }
                return LabSceneCapture.LastPath;
            }
            finally
            {
                camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
            }
        }

        /// <summary>
        /// Only the ItemCooking stored in _heat is handled. The Prefix reads the cooked tier and
        /// runs the tint closure before the explosion code executes. It stores any failure instead
        /// of letting it escape into game code, and Run rethrows it afterwards. The Postfix counts
        /// finished blasts.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "CookingExplodeImpl")]
        private static class StockHeatExplosion
        {
            private static void Prefix(ItemCooking __instance)
            {
                if (!ReferenceEquals(__instance, _heat.Item))
                {
                    return;
                }

                _heat.Tier = __instance.GetData<IntItemData>(DataEntryKey.CookedAmount).Value;
                try
                {
                    _heat.CheckTint();
                }
                catch (Exception e)
                {
                    _heat.Error = e;
                }
            }

            private static void Postfix(ItemCooking __instance)
            {
                if (ReferenceEquals(__instance, _heat.Item))
                {
                    _heat.Blasts++;
                }
            }
        }

        /// <summary>
        /// Counts completed RPC_Explode calls for the thrown stick only; pre-existing or other
        /// spawned Dynamite never change the count.
        /// </summary>
        [HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
        private static class StockExplosion
        {
            private static void Postfix(Dynamite __instance)
            {
                if (ReferenceEquals(__instance, _observed))
                {
                    _explosions++;
                }
            }
        }

        /// <summary>
        /// The full sequence runs inside one try. The finally block restores the slot, look angles,
        /// third-person flag and orbit yaw captured here, and removes every Dynamite and explosion
        /// proof created during the run.
        /// </summary>
        private static IEnumerator Run()
        {
            Character local = Character.localCharacter;
            CharacterItems items = local.refs.items;
            Optionable<byte> originalSlot = items.currentSelectedSlot;
            Vector2 originalLook = local.data.lookValues;
            bool originalThirdPerson = ToolCameraRig.ThirdPersonEnabled;
            float originalOrbit = ToolCameraRig.LabOrbitYaw;
            // Stowing with EquipSlot(None) only works for a pocketable item, so a non-pocketable
            // item already in hand would block the test.
            Check(local.data.currentItem == null || local.data.currentItem.UIData.canPocket,
                "The native test requires a free hand or a pocketable equipped item");

            // The same resource path is used for the local prefab reference (fuse length,
            // explosion prefab) and for both network spawns.
            const string path = "0_Items/Dynamite";
            Dynamite dynamitePrefab = Resources.Load<GameObject>(path)?.GetComponent<Dynamite>();
            Check(dynamitePrefab != null && dynamitePrefab.explosionPrefab != null,
                "Native Dynamite prefab or explosion is missing");
            // Snapshots of existing objects let later searches and the cleanup touch only what
            // this run created.
            HashSet<Dynamite> known = UnityEngine.Object.FindObjectsByType<Dynamite>(FindObjectsSortMode.None).ToHashSet();
            HashSet<DynamiteExplosionAudioProof> knownBursts = UnityEngine.Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None).ToHashSet();
            Item item = null;
            Dynamite native = null;
            GameObject instantiated = null;

            try
            {
                items.EquipSlot(Optionable<byte>.None);
                ToolCameraRig.ThirdPersonEnabled = false;
                ToolCameraRig.Release();
                Camera camera = MainCamera.instance.GetComponent<Camera>();
                // Waits up to 8 s for 0.2 s of continuous readiness; any frame that is not ready
                // resets settledSince. For example, if the pose becomes ready at 1.0 s and stays
                // so, the loop breaks at 1.2 s.
                float settleTimeout = Time.unscaledTime + 8f;
                float settledSince = Time.unscaledTime;
                while (Time.unscaledTime < settleTimeout)
                {
                    // Zeroed every frame because NativeFirstPersonReady requires the camera to
                    // face world +Z.
                    local.data.lookValues = Vector2.zero;
                    yield return null;

                    if (!NativeFirstPersonReady(local, camera))
                    {
                        settledSince = Time.unscaledTime;
                    }

                    if (Time.unscaledTime - settledSince >= 0.2f)
                    {
                        break;
                    }
                }

                Check(Time.unscaledTime - settledSince >= 0.2f && NativeFirstPersonReady(local, camera),
                    "Airport Scout did not settle into the native first-person view. " + DescribeNativePose(local, camera));
                Check(local.data.currentItem == null, "Could not stow the original equipped item");

                Vector3 forward = Vector3.forward;
                // This point, 25 m along +Z and 1.5 m up, is reused as the spawn spot, the drop
                // target in DropItemRpc and the heat-stage spawn.
                Vector3 ground = local.Center + forward * 25f + Vector3.up * 1.5f;
                instantiated = Photon.Pun.PhotonNetwork.Instantiate(path, ground, Quaternion.identity, 0);
                item = instantiated.GetComponent<Item>();
                native = instantiated.GetComponent<Dynamite>();
                // One physics step lets the spawned rigidbody and colliders initialise before they
                // are checked.
                yield return new WaitForFixedUpdate();

                // Each collider must resolve back to this same item, otherwise pickup raycasts
                // would not find it.
                Check(item.itemState == ItemState.Ground && !native.GetData<BoolItemData>(DataEntryKey.Lit).Value
                    && item.rig.useGravity && item.colliders.Length != 0
                    && item.colliders.All(collider => Item.TryGetItemFromCollider(collider, out Item owner) && owner == item),
                    "Unlit ground Dynamite lost native gravity, collider or pickup registration");
                CheckSurface(item, native, false);
                ChestValidationCapture.Run(item.mainRenderer.gameObject, "dynamite-ground", new Vector3(0.65f, 0.2f, -0.8f),
                    6f, 640, 200, 1.8f, null, null);
                string groundFrame = ChestValidationCapture.CapturePath("dynamite-ground");
                // Moves the stick to 0.7 m in front of the character so the pickup request is
                // within reach, then allows 0.3 s for it to complete.
                item.rig.position = local.Center + forward * 0.7f + Vector3.up * 0.1f;
                item.RequestPickup(local.refs.view);
                yield return new WaitForSecondsRealtime(0.3f);

                // The held object is read from currentItem rather than assumed to be the spawned
                // one; instantiated is updated so the cleanup removes what is actually held.
                item = local.data.currentItem;
                Optionable<byte> heldSlot = items.currentSelectedSlot;
                Check(item != null && item.TryGetComponent<Dynamite>(out _) && !heldSlot.IsNone
                    && !item.UIData.canPocket && !item.IsInteractible(local),
                    "Native pickup did not equip the non-pocketable Dynamite");
                instantiated = item.gameObject;
                native = item.GetComponent<Dynamite>();
                CheckSurface(item, native, true);

                // Allows up to 0.8 s for the first-person pose to settle again after pickup; the
                // Check below enforces it.
                float firstPersonTimeout = Time.unscaledTime + 0.8f;
                while (!NativeFirstPersonReady(local, camera) && Time.unscaledTime < firstPersonTimeout)
                {
                    local.data.lookValues = Vector2.zero;
                    yield return null;
                }

                Renderer surface = item.mainRenderer;
                // Each gap is the distance from an IK tip to the nearest point on the surface's
                // world bounds box, which is zero when the tip lies inside the box; both must be
                // under 0.18 m.
                Vector3 rightGrip = ((RigConstraint<TwoBoneIKConstraintJob, TwoBoneIKConstraintData,
                    TwoBoneIKConstraintJobBinder<TwoBoneIKConstraintData>>)local.refs.ikLeft)
                    .data.tip.position;
                Vector3 leftGrip = ((RigConstraint<TwoBoneIKConstraintJob, TwoBoneIKConstraintData,
                    TwoBoneIKConstraintJobBinder<TwoBoneIKConstraintData>>)local.refs.ikRight)
                    .data.tip.position;
                float rightGripGap = Vector3.Distance(rightGrip, surface.bounds.ClosestPoint(rightGrip));
                float leftGripGap = Vector3.Distance(leftGrip, surface.bounds.ClosestPoint(leftGrip));
                Check(rightGripGap < 0.18f && leftGripGap < 0.18f,
                    $"Held original Dynamite is outside the Scout grips ({rightGripGap:F3}/{leftGripGap:F3} m)");
                Check(NativeFirstPersonReady(local, camera),
                    "Scout pose changed after native pickup. " + DescribeNativePose(local, camera));
                // At least 1000 visible pixels of the held surface are required in the
                // first-person frame.
                int firstPersonPixels = LabHeldViewAudit.CaptureVisiblePixels(camera, "dynamite-held-first", new[] { surface },
                    surface.bounds, out string firstFrame, out string viewFrame, null);
                Check(firstPersonPixels >= 1000,
                    $"Held original Dynamite rendered only {firstPersonPixels} pixels in the native first-person view. " +
                    $"{DescribeNativePose(local, camera)}. Frames {firstFrame} and {viewFrame}");
                string scoutFrame = CaptureScout(local, surface);
                // Run never sets Lit itself; it allows 2 s for the held stick to light and create
                // its tracker.
                float litDeadline = Time.unscaledTime + 2f;
                while (!native.GetData<BoolItemData>(DataEntryKey.Lit).Value && Time.unscaledTime < litDeadline)
                {
                    yield return null;
                }

                Check(native.GetData<BoolItemData>(DataEntryKey.Lit).Value
                    && native.GetComponent<TrackableNetworkObject>()?.currentTracker != null,
                    "Stock Dynamite did not light and create its native tracker near the Scout");
                // Fuel holds the remaining fuse seconds and must lie in the range (0,
                // startingFuseTime].
                float fuseSeconds = native.GetData<FloatItemData>(DataEntryKey.Fuel).Value;
                Check(fuseSeconds > 0 && fuseSeconds <= dynamitePrefab.startingFuseTime,
                    "Native held Dynamite did not start the authored fuse");
                TrackNetworkedObject heldTracker = native.GetComponent<TrackableNetworkObject>().currentTracker;
                DynamiteFuseAudio heldFuse = heldTracker.GetComponent<DynamiteFuseAudio>();
                // The tracker must play the "DynamiteHeldFuse" cue, with its stock start sound,
                // loop updater and loop source silenced, while the child "end" one-shot stays
                // enabled. The pattern match also fails when "end" is missing.
                bool nativeFuseAudioReady = heldFuse != null && heldFuse.Cue == "DynamiteHeldFuse"
                    && !heldTracker.GetComponent<SFX_PlayOneShot>().enabled
                    && !heldTracker.GetComponent<AudioLoop>().enabled
                    && IsSilentNativeSource(heldTracker.GetComponent<AudioSource>())
                    && heldTracker.transform.Find("end") is Transform end
                    && end.GetComponent<SFX_PlayOneShot>() is { enabled: true };
                // Null-conditional reads keep this message from throwing when a component is
                // missing.
                Check(nativeFuseAudioReady, "Native fuse audio setup (tracker=" + heldTracker.name + ", cue=" + (heldFuse?.Cue ?? "missing") + ", " +
                    $"start={heldTracker.GetComponent<SFX_PlayOneShot>()?.enabled}, loopUpdater={heldTracker.GetComponent<AudioLoop>()?.enabled}, " +
                    $"loopSource={heldTracker.GetComponent<AudioSource>()?.enabled}, end={heldTracker.transform.Find("end")?.GetComponent<SFX_PlayOneShot>()?.enabled}, " +
                    $"native routing ready={SFX_Player.instance != null && SFX_Player.instance.defaultMixerGroup != null})");
                FortniteCuePlayer.CuePlayback heldCue = heldFuse.Playback;
                // The held cue must have two voices: a looping "TNT_Fuse_Loop01" and a one-shot
                // "TNT_Ignite_" clip, whose name is kept for the result.
                AudioSource[] heldSources = SourceVoices(heldCue, 2);
                Check(heldSources.Any(source => source.loop && source.clip.name == "TNT_Fuse_Loop01")
                    && heldSources.Any(source => !source.loop && source.clip.name.StartsWith("TNT_Ignite_", StringComparison.Ordinal)),
                    "The held cooking cue lost the original ignition/loop layers");
                string heldIgnition = heldSources.Single(source => !source.loop).clip.name;

                // Waits for the warning until 0.25 s before the fuse read above would run out;
                // with a 5 s fuse read at time T, the deadline is T + 4.75.
                float warningDeadline = Time.unscaledTime + fuseSeconds - 0.25f;
                while ((heldFuse.WarningPlayback is null || !heldFuse.WarningPlayback.Active)
                    && Time.unscaledTime < warningDeadline)
                {
                    yield return null;
                }

                FortniteCuePlayer.CuePlayback heldWarning = heldFuse.WarningPlayback;
                float warningStarted = heldFuse.WarningStartedWith;
                Check(heldWarning?.Active == true && warningStarted is <= 1.25f and >= 1.15f,
                    $"The original held warning began at the wrong fuse time ({warningStarted:F3} s remaining)");
                // The short wait lets the warning voice advance past sample zero before
                // SourceVoices checks it.
                yield return new WaitForSecondsRealtime(0.12f);

                AudioSource warning = SourceVoices(heldWarning, 1).Single();
                Check(warning.clip.name.StartsWith("TNT_Fuse_Warning", StringComparison.Ordinal)
                    && warning.pitch is > 0.9f and < 1.05f && warning.volume > 0,
                    "The original warning wave or rising pitch/volume envelope did not play");
                string warningClip = warning.clip.name;
                // Snapshot before the throw; the thrown stick must later show less fuel, which
                // proves the fuse carried over instead of restarting.
                float observedFuse = native.GetData<FloatItemData>(DataEntryKey.Fuel).Value;

                ItemSlot slot = local.player.GetItemSlot(heldSlot.Value);
                // The drop is sent to all clients aimed at the ground point with zero extra
                // velocity. The thrown stick is then searched for at once as the only new,
                // grounded Dynamite that is not the held instance; Single fails on none or
                // several.
                items.photonView.RPC("DropItemRpc", Photon.Pun.RpcTarget.All, 0.65f, heldSlot.Value,
                    ground, Vector3.zero, item.transform.rotation, slot.data, false);
                Dynamite thrown = UnityEngine.Object.FindObjectsByType<Dynamite>(FindObjectsSortMode.None).Single(candidate =>
                    candidate != native && !known.Contains(candidate) && candidate.GetComponent<Item>().itemState == ItemState.Ground);
                instantiated = thrown.gameObject;
                Item thrownItem = thrown.GetComponent<Item>();
                // Set before any wait, so the patch counts only this stick's explosion.
                _observed = thrown;
                _explosions = 0;
                // The slot must be empty, and the stick must have gravity, move faster than 1 m/s
                // along +Z and keep at least one enabled collider.
                Check(slot.IsEmpty() && thrownItem.rig.useGravity && Vector3.Dot(thrownItem.rig.linearVelocity, forward) > 1f
                    && thrownItem.colliders.Any(collider => collider.enabled),
                    "Native charged throw lost inventory removal, forward velocity, gravity or collision");
                CheckSurface(thrownItem, thrown, false);
                yield return new WaitForSecondsRealtime(0.35f);
                Check(thrown.GetData<BoolItemData>(DataEntryKey.Lit).Value
                    && thrown.GetData<FloatItemData>(DataEntryKey.Fuel).Value < observedFuse
                    && thrown.GetComponent<TrackableNetworkObject>()?.currentTracker != null,
                    "Native throw reset the fuse or lost the lit tracker");
                TrackNetworkedObject tracker = thrown.GetComponent<TrackableNetworkObject>().currentTracker;
                DynamiteFuseAudio fuse = tracker.GetComponent<DynamiteFuseAudio>();
                // After the throw, the tracker must switch to the "DynamiteProjectileFuse" cue,
                // and both the held cue and the warning must have stopped.
                Check(fuse != null && fuse.Cue == "DynamiteProjectileFuse"
                    && !heldCue.Active && !heldWarning.Active,
                    "Native throw did not switch from held cue to projectile cue and retire the held voices");
                FortniteCuePlayer.CuePlayback projectile = fuse.Playback;
                AudioSource fuseSource = SourceVoices(projectile, 1).Single();
                Check(fuseSource.loop && fuseSource.clip.name == "TNT_Fuse_Loop01"
                    && Vector3.Distance(fuseSource.transform.position, tracker.transform.position) < 0.35f,
                    "The original spatial projectile loop is detached from the native tracker");
                // Allows the full stock fuse plus 5 s for the blast, then 0.45 s for the item,
                // tracker and loop to be torn down; Unity's null check reports destroyed objects
                // as null.
                float blastDeadline = Time.unscaledTime + dynamitePrefab.startingFuseTime + 5f;
                while (_explosions == 0 && Time.unscaledTime < blastDeadline)
                {
                    yield return null;
                }

                yield return new WaitForSecondsRealtime(0.45f);
                Check(_explosions == 1 && thrown == null && tracker == null && !projectile.Active,
                    "Native Dynamite did not explode once, remove the item and release its tracker and looping sound");
                // The new proof is the only one missing from the earlier snapshot; the next
                // snapshot includes it, so the heat blast can be found the same way.
                DynamiteExplosionAudioProof burst = UnityEngine.Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None)
                    .Single(candidate => !knownBursts.Contains(candidate));
                string blast = BlastLayers(burst);
                var priorHeatBursts = UnityEngine.Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None).ToHashSet();

                // instantiated now points at the heat stick, so the cleanup removes it if the cook
                // never detonates it.
                instantiated = Photon.Pun.PhotonNetwork.Instantiate(path, ground, Quaternion.identity, 0);
                Dynamite heatDynamite = instantiated.GetComponent<Dynamite>();
                Item heatItem = instantiated.GetComponent<Item>();
                ItemCooking cooking = instantiated.GetComponent<ItemCooking>();
                yield return new WaitForFixedUpdate();
                Check(cooking.canBeCooked && cooking.timesCookedLocal == 0
                    && cooking.explosionPrefab == dynamitePrefab.explosionPrefab
                    && !heatDynamite.GetData<BoolItemData>(DataEntryKey.Lit).Value
                    && heatDynamite.GetComponent<TrackableNetworkObject>().currentTracker == null,
                    "The heat fixture requires a fresh unlit Dynamite with its original cook explosion");
                CheckSurface(heatItem, heatDynamite, false);
                // Records whether ItemCooking's private caches are still unset before the first
                // cook; this is only reported, not asserted.
                bool renderersReset = AccessTools.Field(typeof(ItemCooking), "renderers").GetValue(cooking) is null;
                bool tintsReset = AccessTools.Field(typeof(ItemCooking), "defaultTints").GetValue(cooking) is null;
                // _heat must be set before FinishCooking, or the Prefix would not recognise this
                // item when its cook explosion runs.
                _heat = (cooking, CaptureNativeCookTint(cooking, heatItem.mainRenderer), null, 0, 0);
                cooking.FinishCooking();
                float heatDeadline = Time.unscaledTime + 2f;
                while (_heat.Blasts == 0 && Time.unscaledTime < heatDeadline)
                {
                    yield return null;
                }

                yield return new WaitForSecondsRealtime(0.2f);
                // Exactly one blast at tier 1, with the item destroyed and _explosions still 1,
                // shows that the cook path detonated the stick by itself.
                Check(instantiated == null && _heat.Blasts == 1 && _heat.Tier == 1 && _explosions == 1,
                    "First native cook did not produce exactly one separate heat-triggered detonation and remove the item");
                if (_heat.Error is not null)
                {
                    // The tint failure caught inside the Prefix becomes the inner exception, so
                    // Observe reports its details.
                    throw new InvalidOperationException("The native first-cook tint was incorrect before detonation", _heat.Error);
                }
                string heatBlast = BlastLayers(UnityEngine.Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None)
                    .Single(candidate => !priorHeatBursts.Contains(candidate)));

                _result = $"PASS native Dynamite original held/pickup bodies, 512² material maps, " +
                    $"Scout grip gaps {rightGripGap:F3}/{leftGripGap:F3} m, native first-person source pixels {firstPersonPixels:N0}, " +
                    $"stock fuse {dynamitePrefab.startingFuseTime:F2}s, " +
                    "charged throw and one native explosion with network cleanup; held " + heldIgnition + "+TNT_Fuse_Loop01, " +
                    $"warning {warningClip} at {warningStarted:F3}s remaining and ended on throw, spatial projectile TNT_Fuse_Loop01, " +
                    "timed blast " + blast + $"; stock stage-one cook tint verified and heat blast {heatBlast}; " +
                    $"pre-cook renderer/tint caches null {renderersReset}/{tintsReset}; " +
                    $"four duplicate native audio components silenced per explosion; {groundFrame}; first={firstFrame}; Scout={scoutFrame}";
            }
            finally
            {
                // Runs on success, on a thrown failure and on disposal. Clearing the statics first
                // stops both patches from matching stale objects.
                _observed = null;
                _heat = default;
                // A Dynamite still in hand is unequipped and its slot emptied, so the original
                // item can be re-equipped below.
                if (local.data.currentItem != null && local.data.currentItem.TryGetComponent<Dynamite>(out _))
                {
                    Optionable<byte> removed = items.currentSelectedSlot;
                    items.EquipSlot(Optionable<byte>.None);
                    if (!removed.IsNone)
                    {
                        local.player.EmptySlot(removed, true);
                    }
                }

                // Every Dynamite not present at the start is destroyed, except instantiated, which
                // is destroyed once below; the Unity null check skips it if it already exploded.
                foreach (Dynamite dynamite in UnityEngine.Object.FindObjectsByType<Dynamite>(FindObjectsSortMode.None))
                {
                    if (!known.Contains(dynamite) && dynamite.gameObject != instantiated)
                    {
                        Photon.Pun.PhotonNetwork.Destroy(dynamite.gameObject);
                    }
                }
                if (instantiated != null)
                {
                    Photon.Pun.PhotonNetwork.Destroy(instantiated);
                }
                // New explosion proofs have their cue stopped before the object is destroyed.
                foreach (DynamiteExplosionAudioProof burst in UnityEngine.Object.FindObjectsByType<DynamiteExplosionAudioProof>(FindObjectsSortMode.None))
                {
                    if (!knownBursts.Contains(burst))
                    {
                        burst.Playback?.Stop();
                        UnityEngine.Object.Destroy(burst.gameObject);
                    }
                }
                // The original slot is re-equipped only if one was selected at the start.
                local.data.lookValues = originalLook;
                ToolCameraRig.Release();
                ToolCameraRig.ThirdPersonEnabled = originalThirdPerson;
                ToolCameraRig.LabOrbitYaw = originalOrbit;
                if (!originalSlot.IsNone)
                {
                    items.EquipSlot(originalSlot);
                }
            }
        }
    }
}
