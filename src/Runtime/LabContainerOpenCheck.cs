/*
 * Runs an in-game self-test that clones each container prefab into the offline scene and drives it
 * through the real pickaxe-harvest and held-interact paths. It asserts on health, loot spawns,
 * audio, particles, visuals and curse status. Start checks the environment and launches Run
 * wrapped in Observe, which turns any thrown exception into a FAIL string; Probe reports the
 * latest result. Check counts each assertion and throws on the first failure, so one failing check
 * ends the run. While the run is active, _syntheticOpen makes two Harmony prefixes skip
 * achievement tracking, and finally blocks restore afflictions, input, camera and interaction
 * state and destroy every clone and its loot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime {
    internal static class LabContainerOpenCheck {
        /// <summary>
        /// Null until Start first runs, "PENDING" while the coroutine is active, then a PASS or
        /// FAIL message; Start refuses a second launch while it is "PENDING".
        /// </summary>
        private static string _result;
        /// <summary>
        /// True only inside Run's outer try, so the prefixes below suppress achievement stats just
        /// for the synthetic opens and trap hits.
        /// </summary>
        private static bool _syntheticOpen;
        /// <summary>
        /// Matches the signature of BuildSession's private Harvest so Run can bind it to a delegate
        /// once; the bool reports whether the authority accepted the hit, with reason as the
        /// explanation.
        /// </summary>
        private delegate bool Harvest(int actor, Character character, Vector3 point, int containerViewId, string treeKey, out string reason);

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the luggage-opened
        /// stat is not counted for test containers.
        /// </summary>
        [HarmonyPatch(typeof(AchievementManager), "TestLuggageOpened")]
        private static class IgnoreFixtureLuggageStat {
            private static bool Prefix() { return !_syntheticOpen; }
        }

        /// <summary>
        /// Same suppression for trap hits, which trap-tagged clones would otherwise report against
        /// the local character.
        /// </summary>
        [HarmonyPatch(typeof(AchievementManager), "LocalCharacterHitByTrap")]
        private static class IgnoreFixtureTrapStat {
            private static bool Prefix() { return !_syntheticOpen; }
        }

        /// <summary>
        /// The audio and quicksave checks run first and throw on their own. Then it requires batch
        /// mode, offline Photon as master client, a local character and no run already pending. It
        /// returns at once; the outcome arrives later through Probe.
        /// </summary>
        internal static string Start(MonoBehaviour owner, BuildSession session) {
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            if (!Application.isBatchMode || !PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient ||
                Character.localCharacter == null || _result == "PENDING") throw new InvalidOperationException("Container test requires the muted offline island");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session)));
            return "STARTED native container opening check";
        }

        internal static string Probe() { return _result ?? "FAIL container opening check was not started"; }

        /// <summary>
        /// Steps the inner enumerator by hand because a yield return cannot sit inside a try that
        /// has a catch. Wrapping each MoveNext turns any exception, including a failed Check, into
        /// the FAIL result and stops the coroutine. Disposing run executes Run's pending finally
        /// blocks if it stops while suspended.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run) {
            using ((IDisposable)run) {
                while (true) {
                    try { if (!run.MoveNext()) break; }
                    catch (Exception exception) { _result = "FAIL container opening: " + exception; break; }
                    yield return run.Current;
                }
            }
        }

        /// <summary>
        /// Builds the fixture list and payload, then runs every case in sequence inside one
        /// coroutine. Each case clones a fixture, positions it, hits or searches it, checks the
        /// outcome and cleans up before the next case starts.
        /// </summary>
        private static IEnumerator Run(BuildSession session) {
            Character character = Character.localCharacter;
            Interaction interaction = Interaction.instance;
            // AccessTools reaches the non-public methods; each delegate is bound once to the
            // session or interaction instance.
            Harvest harvest = (Harvest)AccessTools.Method(typeof(BuildSession), "Harvest").CreateDelegate(typeof(Harvest), session);
            Action<IInteractible> interact = (Action<IInteractible>)AccessTools.Method(typeof(Interaction), "DoInteraction").CreateDelegate(typeof(Action<IInteractible>), interaction);
            // Objects whose scene is invalid are assets outside any loaded scene, so only prefabs
            // qualify. Grouping on (kind, trap tag) keeps the first prefab of each pair.
            List<(Luggage Luggage, bool Trap)> fixtures = Resources.FindObjectsOfTypeAll<Luggage>()
                .Where(luggage => !luggage.gameObject.scene.IsValid() && ChestReplacement.KindFor(luggage) != null)
                .GroupBy(luggage => (ChestReplacement.KindFor(luggage), luggage.CompareTag("Trap")))
                .Select(group => (group.First(), group.Key.Item2)).ToList();
            // With no trap-tagged prefab, the Gold prefab is reused and tagged as a trap on its
            // clone; First throws if no Gold fixture exists.
            if (!fixtures.Any(entry => entry.Trap))
                fixtures.Add((fixtures.First(entry => ChestReplacement.KindFor(entry.Luggage) == "Gold").Luggage, true));
            // The payload must be the exact object the ItemDatabase holds for its ID, so NewLoot
            // can find spawned copies by itemID. First throws if nothing matches, and Observe
            // reports that as a failure.
            Item payload = Resources.FindObjectsOfTypeAll<Item>().First(item => !item.gameObject.scene.IsValid() &&
                !(item is Backpack) && item.CarryWeight >= 0 && item.GetComponent<Rigidbody>() != null &&
                item.isSecretlyOtherItemPrefab == null && ItemDatabase.TryGetItem(item.itemID, out Item database) && ReferenceEquals(database, item));
            int checks = 0;
            // Six fixtures give eleven cases: Supply is only searched, and the other five are both
            // broken and searched.
            Check(fixtures.Count == 6, "Expected gold, trap, rare, supply, llama and Ancient chest fixtures", ref checks);
            // Clones are instantiated under this inactive parent, so they stay inactive while
            // their fields are configured below.
            GameObject staging = new GameObject("Private container opening staging");
            staging.SetActive(false);
            bool interactionWasEnabled = interaction.enabled;
            // Disabled so the component's own update does not act on hover or held state between
            // the scripted calls; restored in the outer finally.
            interaction.enabled = false;
            _syntheticOpen = true;
            try {
                foreach ((Luggage source, bool trap) in fixtures)
                    foreach (bool breaks in ChestReplacement.KindFor(source) == "Supply" ? new[] { false } : new[] { true, false }) {
                    GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, staging.transform, false);
                    if (trap) copy.tag = "Trap";
                    Luggage container = copy.GetComponent<Luggage>();
                    PhotonView photonView = copy.GetComponent<PhotonView>();
                    // Used as the container's open hook; its activeSelf after opening shows that
                    // the native open path ran.
                    GameObject activated = new GameObject("Private container activation probe");
                    activated.transform.SetParent(copy.transform, false);
                    activated.SetActive(false);
                    container.activateOnOpen = activated;
                    // One payload spawns at the clone's own transform and not on start, so the
                    // only new item near it comes from opening.
                    container.spawnMode = Spawner.SpawnMode.Single;
                    container.spawnPointMode = Spawner.SpawnPointMode.UseSpawnPoints;
                    container.spawnOnStart = false;
                    container.spawnedObjectPrefab = payload.gameObject;
                    container.spawnSpots = new List<Transform> { copy.transform };
                    // View IDs are cleared so AllocateViewID issues a fresh ID instead of reusing
                    // the prefab's. The clone is then detached and activated above the head, clear
                    // of the scene.
                    copy.SetActive(false);
                    photonView.sceneViewId = 0;
                    photonView.ViewID = 0;
                    copy.transform.SetParent(null, false);
                    copy.transform.position = character.Head + Vector3.up * 10f;
                    copy.SetActive(true);
                    // Active items already present before opening; NewLoot ignores them.
                    HashSet<Item> existingItems = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToHashSet();
                    // Current curse and injury are saved so the inner finally can adjust them
                    // back.
                    float curse = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
                    float injury = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                    try {
                    Check(PhotonNetwork.AllocateViewID(photonView), "Private container RPC view ID unavailable", ref checks);
                    if (container.HasSpawnTracking(out Peak.SpawnedItemTracker tracker)) tracker.Init();
                    // A fixed curse of 1 makes the later "curse increased" check deterministic.
                    if (container is LuggageCursed cursed) {
                        cursed.minCurse = cursed.maxCurse = 1;
                        cursed.injuryAmt = 0.02f;
                    }
                    ChestPresentation view = copy.GetComponent<ChestPresentation>();
                    // First throws if no enabled collider is one the presentation treats as its
                    // source collider.
                    Collider body = copy.GetComponentsInChildren<Collider>().First(collider => collider.enabled && view.UsesSourceCollider(collider));
                    // Labels messages, for example "Gold trap break" or "Supply search".
                    string kind = view.Kind + (trap ? " trap" : "") + (breaks ? " break" : " search");
                    Check(TryPosition(copy.transform, body, view, character.Head, out HarvestHit hit), kind + " had no clear physical contact", ref checks);
                    Transform balloon = null;
                    // Supply only: checks the balloon's attachment, materials and rendering. It
                    // also checks that pickaxe hits are refused with no side effects.
                    if (view.Kind == "Supply") {
                        MeshFilter filter = copy.GetComponentsInChildren<MeshFilter>().Single(candidate => candidate.sharedMesh?.name == "S_Balloon_SupplyDrop_Athena");
                        balloon = filter.transform;
                        Check(filter.transform.parent.GetComponent<MeshFilter>()?.sharedMesh?.name == "Prop_Wood_Crate_SupplyDrop" &&
                              balloon.localPosition == Vector3.down * 0.15f && balloon.localScale == new Vector3(0.81f, 0.9f, 0.81f),
                            "Old School balloon does not follow the OG crate attachment", ref checks);
                        Material[] balloonMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                        // Three material slots whose first and third are the same instance, each a
                        // source surface with the balloon shader keyword present and enabled, and
                        // base textures named as expected.
                        Check(balloonMaterials.Length == 3 && ReferenceEquals(balloonMaterials[0], balloonMaterials[2]) &&
                              balloonMaterials.All(ChestSourceMaterials.IsSourceSurface) &&
                              balloonMaterials.All(material => material.shader.keywordSpace.FindKeyword("_PEAK_SUPPLY_BALLOON").isValid &&
                                  material.IsKeywordEnabled("_PEAK_SUPPLY_BALLOON")) &&
                              balloonMaterials[0].GetTexture("_BaseMap").name.StartsWith("T_Dead_Drop_Objective_01_D", StringComparison.Ordinal) &&
                              balloonMaterials[1].GetTexture("_BaseMap").name.StartsWith("T_Dead_Drop_Balloon_01_D", StringComparison.Ordinal),
                            "Old School balloon or rigging is missing its original material inputs", ref checks);
                        Check(CaptureSupplyDrop(balloon.parent.gameObject) >= 1500, "Old School Supply Drop did not render", ref checks);
                        Check(!view.IsHitBox(body) && !view.TryHitContainer(character, hit.point, hit.normal, out _), "The landed supply crate accepted pickaxe damage", ref checks);
                        // Both a targeted hit on the crate's view ID and an untargeted hit with ID
                        // 0 must be refused.
                        Check(!harvest(session.Network.LocalActor, character, hit.point, view.ViewId, null, out _) &&
                              !harvest(session.Network.LocalActor, character, hit.point, 0, null, out _),
                            "The authority accepted a targeted or ordinary harvest against the supply crate", ref checks);
                        Check(!container.IsOpen && view.ClosedActive && balloon.gameObject.activeInHierarchy && body.enabled && view.OpeningBurst == null &&
                              !activated.activeSelf && NewLoot(copy.transform.position, payload.itemID, existingItems).Length == 0,
                            "A rejected pickaxe hit changed the closed crate or released loot", ref checks);
                    }

                    if (breaks) {
                        // Audio sources active before the hit, so only sources the hit creates are
                        // inspected.
                        HashSet<AudioSource> beforeAudio = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToHashSet();
                        // A voice counts only if it has a clip and a mixer group. Gold and Blue
                        // also need a ChestDamage_ clip and Llama a wood-impact clip; other kinds
                        // accept any routed clip.
                        bool Impact(AudioSource voice) {
                            return voice.clip != null && voice.outputAudioMixerGroup != null &&
                                   (view.Kind != "Gold" && view.Kind != "Blue" || voice.clip.name.StartsWith("ChestDamage_", StringComparison.Ordinal)) &&
                                   (view.Kind != "Llama" || voice.clip.name.StartsWith("default_wood_impact_new_combined_", StringComparison.Ordinal));
                        }
                        // An ID of -1 names no container and must be refused before the real hit.
                        Check(!harvest(session.Network.LocalActor, character, hit.point, -1, null, out _), kind + " accepted a stale target ID", ref checks);
                        Check(harvest(session.Network.LocalActor, character, hit.point, view.ViewId, null, out string result), kind + " was rejected: " + result, ref checks);
                        ParticleSystem debris = view.GetComponentsInChildren<ParticleSystem>().Single(system => system.name == "Container impact debris");
                        // One accepted hit must leave the container closed, 50 below full health,
                        // with 7 debris particles.
                        Check(debris.particleCount == 7 && !container.IsOpen && view.Health == view.MaxHealth - 50, kind + " did not produce a nonlethal hit", ref checks);
                        Check(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Any(voice => !beforeAudio.Contains(voice) && Impact(voice)), kind + " did not play the expected routed impact cue", ref checks);
                        if (!trap && (view.Kind == "Gold" || view.Kind == "Blue" || view.Kind == "Ancient")) Check(CaptureDebris(debris, view.Kind, hit.normal) >= 25, kind + " debris did not render", ref checks);

                        // Hits again while more than one hit remains. For example, with health at
                        // 150 after the first hit, the loop hits at 150 and 100, leaving 50 for
                        // the final hit below.
                        for (int health = view.Health; health > 50; health -= 50)
                            Check(harvest(session.Network.LocalActor, character, hit.point, view.ViewId, null, out _), kind + " lost the closed hitbox before breaking", ref checks);
                        HashSet<AudioSource> beforeBreak = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToHashSet();
                        Check(harvest(session.Network.LocalActor, character, hit.point, view.ViewId, null, out _), kind + " rejected the final hit", ref checks);
                        // Ancient is checked differently: every new routed voice after the break
                        // must belong to its opening playback.
                        if (view.Kind != "Ancient") Check(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Any(voice => !beforeBreak.Contains(voice) && Impact(voice)), kind + " did not play the expected routed final cue", ref checks);
                        else {
                            AudioSource[] openingVoices = FortniteCuePlayer.PlaybackSources(view.OpeningPlayback);
                            Check(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                                .Where(voice => !beforeBreak.Contains(voice)).ToArray()
                                .Where(voice => voice.outputAudioMixerGroup != null && voice.clip != null)
                                .All(voice => openingVoices.Contains(voice)), "Underworld break played a separate routed impact or structure destruction cue", ref checks);
                        }
                        // A break must leave the container open and broken with both closed and
                        // opened visuals hidden, its collider off and an 18-particle burst.
                        Check(view.Broken && container.IsOpen && !view.ClosedActive && !view.OpenedActive && !body.enabled &&
                              view.GetComponentsInChildren<ParticleSystem>().Any(system => system.name == "Container impact debris" && system.particleCount == 18),
                            kind + " did not clear the body and emit a final break burst", ref checks);
                        Check(!view.TryHitContainer(character, hit.point, hit.normal, out _), kind + " accepted a hit after opening", ref checks);
                    } else {
                        // Llama is hit once first, so its search runs from a damaged container.
                        if (view.Kind == "Llama")
                            Check(harvest(session.Network.LocalActor, character, hit.point, view.ViewId, null, out _), "Llama search could not start from a damaged container", ref checks);
                        // The camera is saved and aimed from the head at the hit point so the
                        // native raycast selects the container; the finally block restores it.
                        Transform eye = MainCamera.instance.transform;
                        Vector3 eyePosition = eye.position;
                        Quaternion eyeRotation = eye.rotation;
                        eye.SetPositionAndRotation(character.Head, Quaternion.LookRotation(hit.point - character.Head));
                        try {
                            interaction.DoInteractableRaycasts(out IInteractible target, -1f, false);
                            Check(ReferenceEquals(target, container), kind + " was not selected by PEAK interaction", ref checks);
                        interaction.currentHovered = target;
                        if (view.Kind == "Llama") InputIsolation.Tick(false, true, false);
                        // The first call with the button released sets up the interaction. The
                        // second, with the button pressed after Suppress, must start the held cast
                        // without opening.
                        character.input.interactIsPressed = false;
                        interact(container);
                        character.input.interactIsPressed = true;
                        InputIsolation.Suppress(character.input);
                        Check(character.input.interactIsPressed, kind + " interact input was suppressed", ref checks);
                        interact(container);
                        Check(ReferenceEquals(interaction.currentHeldInteractible, container) && !container.IsOpen, kind + " did not start the native held cast", ref checks);
                        // Supply runs a real timed search: it checks the 0.8-second cast time,
                        // cancels by releasing, restarts, then steps frames until open or a
                        // 1.5-second timeout.
                        if (balloon != null) {
                            Check(Mathf.Abs(interaction.currentConstantInteractableTime - 0.8f) < 0.001f && balloon.gameObject.activeInHierarchy,
                                "Supply Drop did not keep its balloon through the original 0.8-second search", ref checks);
                            character.input.interactIsPressed = false;
                            interact(container);
                            Check(interaction.currentHeldInteractible == null && !container.IsOpen && balloon.gameObject.activeInHierarchy,
                                "Cancelling the search changed the intact Supply Drop", ref checks);
                            character.input.interactIsPressed = true;
                            interact(container);
                            float castStarted = Time.time;
                            while (!container.IsOpen && Time.time - castStarted < 1.5f) {
                                yield return null;
                                character.input.interactIsPressed = true;
                                interact(container);
                            }
                            float seconds = Time.time - castStarted;
                            // Completion must fall between one frame before and two frames after
                            // 0.8 s; at 60 fps that is about 0.783 to 0.833 s.
                            Check(seconds >= 0.8f - Time.deltaTime && seconds <= 0.8f + Time.deltaTime * 2f,
                                $"Supply Drop search completed after {seconds:F3} seconds", ref checks);
                        } else {
                            // Other kinds preset the held time to the required time, so the next
                            // call completes the cast in the same frame.
                            interaction.currentInteractableHeldTime = interaction.currentConstantInteractableTime;
                            interact(container);
                        }
                        Check(container.IsOpen && !view.Broken, kind + " did not complete the native held cast", ref checks);
                        } finally {
                            // Releases input isolation and the button, clears the held
                            // interactible through interact(null) and restores the camera, even
                            // when a check throws.
                            InputIsolation.Release();
                            character.input.interactIsPressed = false;
                            interact(null);
                            interaction.currentHovered = null;
                            eye.SetPositionAndRotation(eyePosition, eyeRotation);
                        }
                    }

                    // Llama must produce its confetti and a routed opening cue with the named
                    // clip.
                    if (view.Kind == "Llama") {
                        Check(view.LlamaBurst != null, kind + " omitted the llama confetti", ref checks);
                        Check(FortniteCuePlayer.PlaybackSources(view.OpeningPlayback)
                            .Any(voice => voice.clip?.name == "SupplyDrop_Llama_Interact_Open" && voice.outputAudioMixerGroup != null),
                            kind + " omitted the routed original llama opening cue", ref checks);
                    }
                    if (view.Kind == "Ancient") {
                        AudioSource[] opening = FortniteCuePlayer.PlaybackSources(view.OpeningPlayback);
                        // Ancient must start its opening once, with exactly two routed voices, one
                        // latch clip and one sweet-layer clip.
                        Check(view.OpeningStarts == 1 && opening.Length == 2 && opening.All(voice => voice.outputAudioMixerGroup != null) &&
                              opening.Count(voice => voice.clip?.name == "treasure_chest_open_latch_01") == 1 &&
                              opening.Count(voice => voice.clip?.name.StartsWith("treasure_chest_sweet_shorter_", StringComparison.Ordinal) == true) == 1,
                            kind + " did not play one inherited chest completion cue with both source layers", ref checks);
                    }
                    Check(view.Kind != "Supply" || view.OpeningBurst != null, kind + " omitted the supply-crate burst", ref checks);
                    if (balloon != null)
                        Check(!balloon.gameObject.activeInHierarchy && !view.ClosedActive, "The Old School balloon remained visible after the native search completed", ref checks);
                    // Blue checks its rare rays and Gold or Ancient their opening particles:
                    // present after a search, absent after a break.
                    if (view.Kind == "Gold" || view.Kind == "Blue" || view.Kind == "Ancient")
                        Check((view.Kind == "Blue" ? view.RareRays != null : view.OpeningParticles != null) == !breaks,
                            kind + " did not distinguish fresh search particles from break debris", ref checks);

                    // Curse after opening must exceed the saved value. The extra
                    // Interact_CastFinished call must then change neither curse nor Ancient audio
                    // starts.
                    float statusBefore = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
                    if (container is LuggageCursed)
                        Check(statusBefore > curse, kind + " skipped PEAK's curse", ref checks);
                    container.Interact_CastFinished(character);
                    if (view.Kind == "Ancient") Check(view.OpeningStarts == 1, kind + " replayed completion audio after a duplicate open", ref checks);
                    if (container is LuggageCursed) Check(statusBefore == character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse), kind + " applied the curse twice", ref checks);
                    // Waits for the spawn, then expects exactly one new payload within 8 units and
                    // the open hook active.
                    yield return new WaitForSeconds(0.28f);
                    Check(NewLoot(copy.transform.position, payload.itemID, existingItems).Length == 1 && activated.activeSelf,
                        kind + " did not spawn exactly one native loot item and activate the native open hook", ref checks);
                    } finally {
                        // Restores curse and injury by adjusting each by its difference from the
                        // saved value. It then destroys spawned loot through Photon and the clone.
                        character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Curse, curse - character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse), false);
                        character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, injury - character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), false);
                        foreach (Item item in NewLoot(copy.transform.position, payload.itemID, existingItems)) PhotonNetwork.Destroy(item.gameObject);
                        copy.SetActive(false);
                        UnityEngine.Object.Destroy(copy);
                    }
                    }
                // Reached only if no check threw; checks counts every assertion made across all
                // cases.
                _result = $"PASS native container opening: {checks} checks, five breakable cases and six held-interact cases, landed supply crate rejects pickaxe hits, original Old School balloon renders and clears on search, one loot spawn each, impact cues and debris, original llama and crate bursts";
            }
            finally {
                // Runs on success, failure or disposal, so achievements and the interaction
                // component always return to normal.
                _syntheticOpen = false;
                interaction.enabled = interactionWasEnabled;
                UnityEngine.Object.Destroy(staging);
            }
        }

        /// <summary>
        /// Active items with the given ID that were not in the snapshot and lie within 8 units of
        /// origin; 64 is 8 squared.
        /// </summary>
        private static Item[] NewLoot(Vector3 origin, ushort itemId, HashSet<Item> existing) {
            return UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(item => item.itemID == itemId && !existing.Contains(item) && (item.transform.position - origin).sqrMagnitude < 64f).ToArray();
        }

        /// <summary>
        /// Moves every renderer under the crate to layer 31 for the capture and restores each
        /// original layer in finally, even if the capture throws. The capture's result must reach
        /// 1500 in Run.
        /// </summary>
        private static int CaptureSupplyDrop(GameObject crate) {
            (GameObject renderer, int layer)[] originalLayers = crate.GetComponentsInChildren<Renderer>()
                .Select(renderer => (renderer.gameObject, renderer.gameObject.layer)).ToArray();
            try {
                foreach ((GameObject renderer, _) in originalLayers) renderer.layer = 31;
                return ChestValidationCapture.Run(crate, "OG-Supply-Drop", new Vector3(0.32f, 0.12f, -1f),
                    3.0f, 960, 1500, 1.8f);
            } finally {
                foreach ((GameObject renderer, int layer) in originalLayers) renderer.layer = layer;
            }
        }

        /// <summary>
        /// Advances the debris by 0.07 s without restarting it and gives the renderer unit bounds
        /// for the capture. Afterwards it resets bounds and layer and resumes playback.
        /// </summary>
        private static int CaptureDebris(ParticleSystem effect, string kind, Vector3 viewDirection) {
            ParticleSystemRenderer renderer = effect.GetComponent<ParticleSystemRenderer>();
            int layer = effect.gameObject.layer;
            try {
                effect.gameObject.layer = 31;
                effect.Simulate(0.07f, false, false, false);
                renderer.localBounds = new Bounds(Vector3.zero, Vector3.one);
                return ChestValidationCapture.Run(effect.gameObject, "container-hit-" + kind, viewDirection, 6f, 384, 25, 0.7f);
            } finally {
                renderer.ResetLocalBounds();
                effect.gameObject.layer = layer;
                effect.Play();
            }
        }

        /// <summary>
        /// Tries eight directions 45 degrees apart, moving the root so the body's bounds center
        /// sits at head plus the rotated side offset. That offset is about 1.69 units long, inside
        /// the 2-unit ray range. SyncTransforms lets physics queries see the moved collider. Supply
        /// uses a direct collider raycast; the others must be resolved to this view by
        /// HarvestTargets and pass ValidatePoint. It returns false with a default hit when no
        /// direction works.
        /// </summary>
        private static bool TryPosition(Transform root, Collider body, ChestPresentation view, Vector3 head, out HarvestHit hit) {
            for (int degree = 0; degree < 360; degree += 45) {
                Vector3 side = Quaternion.Euler(0f, degree, 0f) * new Vector3(0f, 0.66f, 1.55f);
                root.position += (head + side) - body.bounds.center;
                Physics.SyncTransforms();
                Ray ray = new Ray(head, side.normalized);
                if (view.Kind == "Supply" && body.Raycast(ray, out RaycastHit direct, 2.0f)) {
                    hit = new HarvestHit { collider = body, point = direct.point, normal = direct.normal };
                    return true;
                }
                if (HarvestTargets.TryAim(ray, 2.0f, out hit, null) && ReferenceEquals(hit.Container, view) && HarvestTargets.ValidatePoint(head, hit, 2.0f, out _)) return true;
            }
            hit = default;
            return false;
        }

        /// <summary>
        /// Counts before testing, so the total includes a failing check. The exception message
        /// becomes the FAIL result through Observe.
        /// </summary>
        private static void Check(bool pass, string message, ref int checks) {
            checks++;
            if (!pass) throw new InvalidOperationException(message);
        }
    }
}
