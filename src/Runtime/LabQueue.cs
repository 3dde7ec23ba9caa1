/*
 * Drives a game client into repeatable offline test states and checks them. LabOfflineSession
 * either presses the title menu's own offline button once every readiness gate passes, or starts
 * an island from the Airport kiosk. LabPassportMaterialCheck runs a coroutine that swaps tools and
 * spawns a cooked Passport, checking that no material instance leaks. LabPhysicsCommandCheck
 * queues one floor placement, probes the committed result later, then restores the saved world.
 * Each check keeps its progress in static fields, so a start call must come before its probe or
 * clear call.
 */
using UnityEngine;
using PeakFortnite.Core;
using System.Collections;
using System.IO;
using System.Linq;
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime {
    /// <summary>
    /// Every public entry point either throws or returns a status string that starts with STARTED,
    /// NOT_READY or UNSUPPORTED, so a caller can tell a retryable wait from a dead end.
    /// </summary>
    internal static class LabOfflineSession {
        /// <summary>
        /// Run accepts only the assembly loaded from the plugin folder under this root, and only
        /// when a bridge command file exists beneath it.
        /// </summary>
        const string LabRoot = @"E:\Games\Modding\peak-fortnite-building\lab";

        /// <summary>
        /// With no testMap the kiosk picks its normal level. Otherwise testMap must name a baked
        /// level whose biome ID contains the first letter of the requested biome name.
        /// </summary>
        internal static string StartIsland(int? testMap = null, Biome.BiomeType biome = default) {
            LabQuicksaveIsolation.Verify();
            // Any failed gate throws instead of returning NOT_READY, so a caller must already be
            // standing in the hosted offline Airport with a local character.
            if (!Peak.Network.NetCode.Session.IsOffline || !Peak.Network.NetCode.Session.IsHost ||
                SceneManager.GetActiveScene().name != "Airport" || LoadingScreenHandler.loading ||
                Character.localCharacter == null) {
                throw new InvalidOperationException("Native island test requires the owned offline Airport session");
            }
            var checkIn = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
            if (checkIn == null) throw new InvalidOperationException("Native airport check-in kiosk unavailable");
            if (!testMap.HasValue) {
                checkIn.StartGame(0);
                return "STARTED native offline island load through check-in API; lab quicksave isolated";
            }
            var maps = Zorro.Core.SingletonAsset<MapBaker>.Instance;
            int original = GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback;
            string levelName = "Level_" + testMap.Value;
            // The uint cast rejects negative indices in the same comparison as indices past the
            // end, because a negative int becomes a very large unsigned value.
            if ((uint)testMap.Value >= (uint)maps.ScenePaths.Length ||
                maps.GetLevel(testMap.Value) != levelName ||
                !maps.GetBiomeID(testMap.Value).Contains(biome.ToString()[0])) {
                throw new InvalidOperationException("The native " + levelName + " map with " + biome + " is unavailable");
            }
            // The next level comes from the fallback index plus a static debug offset. For
            // example, fallback 3 and testMap 5 give an offset of 2, so the kiosk loads Level_5.
            int previousOffset = NextLevelService.debugLevelIndexOffset;
            try {
                NextLevelService.debugLevelIndexOffset = testMap.Value - original;
                checkIn.StartGame(0);
            } finally {
                NextLevelService.debugLevelIndexOffset = previousOffset;
            }
            return "STARTED native offline island load for " + levelName + " with " + biome +
                "; lab quicksave isolated";
        }

        /// <summary>
        /// Runs cheap environment checks first, then scene, network, character and UI checks. It
        /// only invokes the button after every gate passes, and any exception becomes an
        /// UNSUPPORTED string rather than escaping to the caller.
        /// </summary>
        internal static string Run() {
            try {
                string expected = Path.GetFullPath(Path.Combine(LabRoot,
                    @"BepInEx\plugins\PeakFortnite.Building\PeakFortnite.Building.dll"));
                string current = Path.GetFullPath(typeof(LabOfflineSession).Assembly.Location);
                // Comparison ignores case because Windows paths are case-insensitive.
                if (!string.Equals(expected, current, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(Path.Combine(LabRoot, "bridge", "command.txt"))) {
                    return Unsupported("requires the private workspace lab assembly and bridge");
                }
                if (!Application.isPlaying) return NotReady("Unity Player is not running");
                Scene scene = SceneManager.GetActiveScene();
                if (!scene.isLoaded || scene.name != "Title") {
                    return NotReady("Title scene required; current=" + scene.name);
                }
                if (!GameHandler.Initialized) {
                    return NotReady("native GameHandler is still initializing");
                }
                // Both the Photon view and the game's own session and matchmaking layer are
                // checked, since either could still hold a room.
                if (PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom != null || Peak.Network.NetCode.Session.InRoom ||
                    Peak.Network.NetCode.Matchmaking.InLobby) {
                    return NotReady("an existing native room/session/lobby is active");
                }
                if (Character.localCharacter != null || Character.observedCharacter != null) {
                    return NotReady("an existing character is active");
                }
                if (Character.AllCharacters.Any(character => character != null)) {
                    return NotReady("native player character list is not empty");
                }
                if (LoadingScreenHandler.loading || Peak.Network.NetworkingUtilities.EnteringRoom ||
                    Peak.Network.NetworkingUtilities.ConnectingToNetwork ||
                    Peak.Network.NetCode.Matchmaking.HasPendingInvite ||
                    GameHandler.TryGetStatus<SceneSwitchingStatus>(out _) ||
                    GameHandler.TryGetStatus<IsDisconnectingForOfflineMode>(out _) ||
                    GameHandler.TryGetStatus<IsDisconnectingForRegionSwap>(out _)) {
                    return NotReady("native loading/authentication/room transition or pending invite is active");
                }
                // Only idle or server-connected states count as settled. Any state in the middle
                // of joining, leaving or authenticating reports NOT_READY with the state name.
                var state = PhotonNetwork.NetworkClientState;
                if (state != ClientState.PeerCreated && state != ClientState.Disconnected &&
                    state != ClientState.ConnectedToNameServer && state != ClientState.ConnectedToMasterServer) {
                    return NotReady("native network transition has not settled; state=" + state);
                }
                if (Zorro.UI.Modal.Modal.IsOpen) return NotReady("native modal is open; no modal is dismissed or bypassed");
                var menus = UnityEngine.Object.FindObjectsByType<MainMenu>(FindObjectsInactive.Exclude,
                    FindObjectsSortMode.None);
                // Zero menus means the scene is still building and is worth retrying. Several
                // menus is reported as UNSUPPORTED because the code cannot tell which one to
                // drive.
                if (menus.Length == 0) return NotReady("active MainMenu has not appeared");
                if (menus.Length != 1) return Unsupported("ambiguous native MainMenu instances");
                var menu = menus[0];
                if (!menu.isActiveAndEnabled || !menu.didStart) return NotReady("native MainMenu.Start has not completed");
                if (menu.gameObject.scene != scene) return Unsupported("MainMenu is not owned by the active Title scene");
                Button playOffline = menu.playSoloButton;
                if (playOffline == null || playOffline.onClick == null) {
                    return Unsupported("native public playSoloButton event is unavailable");
                }
                if (!playOffline.isActiveAndEnabled || !playOffline.gameObject.activeInHierarchy ||
                    !playOffline.IsInteractable()) {
                    return NotReady("native PLAY OFFLINE button is hidden, disabled or not interactable");
                }
                // Invoking the button twice on the same menu instance could start two transitions.
                // A new Title menu after a return to the title is a different object and is
                // allowed.
                if (_dispatchedMenu == menu) {
                    return NotReady("offline start was already dispatched for this Title menu");
                }
                // A handler that already exists must be awake and configured. If none exists, the
                // resource prefab it would be built from must carry the basic loading-screen
                // prefab.
                var loaderInstance = Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>
                    .GetInstanceWithoutCreating();
                if (loaderInstance != null) {
                    if (!loaderInstance.didAwake || !loaderInstance.isActiveAndEnabled ||
                        loaderInstance.loadingScreenPrefabBasic == null) {
                        return NotReady("native loading-screen handler is not ready");
                    }
                } else {
                    var loaderPrefab = Resources.Load<GameObject>("LoadingScreenHandler");
                    if (loaderPrefab == null || loaderPrefab.GetComponent<LoadingScreenHandler>()
                            ?.loadingScreenPrefabBasic == null) {
                        return Unsupported("native loading-screen resource/prefab is unavailable");
                    }
                }
                // The menu is recorded before Invoke, so an exception inside the click handler
                // still blocks a second dispatch on this menu.
                _dispatchedMenu = menu;
                playOffline.onClick.Invoke();
                // Right after the click, a room entry or a loading screen must already be under
                // way. Otherwise the click is reported as ineffective and nothing else is tried.
                if (!Peak.Network.NetworkingUtilities.EnteringRoom && !LoadingScreenHandler.loading) {
                    return Unsupported("native button event did not begin a transition; no fallback was attempted");
                }
                return "STARTED offline-start: native PLAY OFFLINE handler dispatched; wait for Airport, " +
                    "native local character and loading=false";
            } catch (Exception exception) {
                return Unsupported("native startup could not proceed (" + exception.GetType().Name +
                    "); no automatic retry or fallback");
            }
        }

        static string NotReady(string reason) => "NOT_READY offline-start: " + reason;

        static string Unsupported(string reason) => "UNSUPPORTED offline-start: " + reason;

        /// <summary>
        /// The menu instance that last received the offline click. It is compared by reference and
        /// never cleared here.
        /// </summary>
        static MainMenu _dispatchedMenu;
    }

    /// <summary>
    /// Probe reports PENDING while the coroutine runs, then the PASS or FAIL text that Run or
    /// Observe stores.
    /// </summary>
    internal static class LabPassportMaterialCheck {
        static string _result;

        internal static string Probe() => _result ?? "FAIL passport material check was not started";

        internal static string Start(MonoBehaviour owner, BuilderController controller) {
            LabAudioSilence.Validate();
            // A pending check blocks a second start, so two coroutines never write the same result
            // field.
            if (_result == "PENDING" || !Application.isBatchMode || !PhotonNetwork.OfflineMode ||
                SceneManager.GetActiveScene().name != "Airport" || Character.localCharacter == null) {
                throw new InvalidOperationException("Use the private offline Airport");
            }
            // The result is set to PENDING before the coroutine starts, so a Probe that arrives
            // immediately afterwards reads PENDING rather than "not started".
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(controller)));
            return "STARTED native Passport material check";
        }

        /// <summary>
        /// C# forbids yield return inside a try block that has a catch clause. The wrapper
        /// therefore steps the inner iterator by hand, turns its exceptions into a FAIL result, and
        /// passes every yielded wait through to Unity unchanged.
        /// </summary>
        static IEnumerator Observe(IEnumerator run) {
            try {
                while (true) {
                    bool moved;
                    try {
                        moved = run.MoveNext();
                    } catch (Exception exception) {
                        _result = "FAIL Passport materials: " + exception;
                        break;
                    }
                    if (!moved) break;
                    yield return run.Current;
                }
            } finally {
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Unity names per-renderer material copies with an " (Instance)" suffix. Sorting the
        /// instance IDs lets SequenceEqual compare the live set no matter what order the find
        /// returns them in.
        /// </summary>
        static int[] PassportInstances() => Resources.FindObjectsOfTypeAll<Material>()
            .Where(material => material.name.StartsWith("M_Passport (Instance)", StringComparison.Ordinal))
            .Select(material => material.GetInstanceID()).OrderBy(id => id).ToArray();

        static IEnumerator Run(BuilderController controller) {
            var character = Character.localCharacter;
            Item originalItem = character.data.currentItem;
            Item prefab;
            Action_Passport passport;
            if (originalItem == null || !originalItem.TryGetComponent(out passport) ||
                !ItemDatabase.TryGetItem(originalItem.itemID, out prefab)) {
                throw new InvalidOperationException("Native Passport must be equipped at the start of the check");
            }
            // Single throws unless the prefab carries exactly one distinct M_Passport material.
            // Observe would then record that throw as a FAIL.
            Material asset = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials)
                .Distinct().Single(material => material != null && material.name == "M_Passport");
            int[] baseline = PassportInstances();
            GameObject cooked = null;
            try {
                // Even cycles equip the pickaxe and odd cycles activate the builder, so 24 cycles
                // test each way of taking over input 12 times.
                for (int cycle = 0; cycle < 24; cycle++) {
                    if (cycle % 2 == 0) controller.SelectPickaxe(); else controller.SetActive(true);
                    yield return new WaitForFixedUpdate();
                    // One fixed step after the swap, the builder must own input and the hand must
                    // be empty.
                    if (!controller.OwnsInput || character.data.currentItem != null) {
                        throw new InvalidOperationException("Cycle " + (cycle + 1) + " did not stow the native Passport");
                    }
                    controller.StowTools();
                    yield return new WaitForFixedUpdate();
                    // Stowing restores the previous item, which is waited for across a fixed step
                    // and a rendered frame before it is inspected.
                    yield return null;
                    Item restored = character.data.currentItem;
                    Action_Passport restoredPassport;
                    if (restored == null || !restored.TryGetComponent(out restoredPassport) ||
                        !restored.GetComponentsInChildren<Renderer>(true).Any(renderer =>
                            renderer.sharedMaterials.Contains(asset))) {
                        throw new InvalidOperationException("Cycle " + (cycle + 1) +
                            " did not restore the Passport with its shared material");
                    }
                    // A cycle that creates or drops even one Passport material copy makes the
                    // sorted ID list differ from the baseline.
                    if (!PassportInstances().SequenceEqual(baseline)) {
                        throw new InvalidOperationException("Cycle " + (cycle + 1) +
                            " changed the live Passport material instances");
                    }
                }
                // RunAction is expected to toggle the menu: the first call opens it synchronously,
                // and the second call's close is only checked after a realtime wait.
                var action = character.data.currentItem.GetComponent<Action_Passport>();
                action.RunAction();
                if (!PassportManager.instance.isOpen) throw new InvalidOperationException("Restored Passport did not open its menu");
                action.RunAction();
                yield return new WaitForSecondsRealtime(0.6f);
                if (PassportManager.instance.isOpen) throw new InvalidOperationException("Restored Passport did not close its menu");
                // The spawned copy is made kinematic three units above the character, so it hangs
                // in place while its tint is tested.
                cooked = PhotonNetwork.Instantiate("0_Items/" + prefab.name, character.Center + Vector3.up * 3f,
                    Quaternion.identity, 0);
                var cookedItem = cooked.GetComponent<Item>();
                cookedItem.rig.isKinematic = true;
                // A cooked amount of 1 set through the instance-data RPC should give the copy its
                // own instanced material with a changed tint, while the shared asset keeps its
                // original color.
                var data = new ItemInstanceData(System.Guid.NewGuid());
                data.RegisterNewEntry<IntItemData>(DataEntryKey.CookedAmount).Value = 1;
                int tint = Shader.PropertyToID("_Tint");
                Color before = asset.GetColor(tint);
                cookedItem.SetItemInstanceDataRPC(data);
                Material cookedMaterial = cookedItem.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials).Distinct().Single(material =>
                        material != null && material.name == "M_Passport (Instance)");
                if (asset.GetColor(tint) != before || cookedMaterial.GetColor(tint) == before) {
                    throw new InvalidOperationException("Cooked tint did not remain private to the cooked Passport");
                }
                PhotonNetwork.Destroy(cooked); cooked = null;
                // Destroy is deferred, so two frames pass first. Unity's overloaded equality then
                // reports the released material as null.
                yield return null; yield return null;
                if (cookedMaterial != null || asset == null || !PassportInstances().SequenceEqual(baseline)) {
                    throw new InvalidOperationException("Cooked Passport did not release its private material");
                }
                _result = "PASS native Passport materials: 24 tool returns; " + baseline.Length +
                    " live instances before and after; native menu and cooked tint lifetime verified.";
            } finally {
                // Cleanup runs on success, on failure and when the coroutine is stopped. It
                // removes the spawned copy, closes an open menu and stows tools.
                if (cooked != null) PhotonNetwork.Destroy(cooked);
                if (PassportManager.instance != null && PassportManager.instance.isOpen) PassportManager.instance.ToggleOpen();
                controller.StowTools();
            }
        }
    }

    /// <summary>
    /// Begin saves a world snapshot and sends a placement that must not commit during the same
    /// Update. Probe checks the commit after a later physics step, and Clear restores the snapshot.
    /// </summary>
    internal static class LabPhysicsCommandCheck {
        static WorldSnapshot _before;
        static GridCell _cell;
        static double _issued;
        static int _actor;

        /// <summary>
        /// A non-null snapshot marks a fixture in progress. Begin refuses to start again until
        /// Clear or Discard releases it.
        /// </summary>
        internal static bool Active => _before != null;

        internal static string Begin(BuildSession session) {
            if (_before != null) throw new InvalidOperationException("Run queueclear first");
            // The two checks are mutually exclusive, because both would change the same world.
            if (LabPlacementFifoCheck.Active) throw new InvalidOperationException("Run fifoclear before starting queuecheck");
            var character = Character.localCharacter;
            if (!session.Initialized || !session.Network.IsAuthority || character?.data == null ||
                !character.data.fullyConscious || (session.Network.InRoom && !PhotonNetwork.OfflineMode)) {
                throw new InvalidOperationException("Offline conscious Airport player required");
            }
            // The offset is measured from the session origin on a 5.12 grid. For example, local x
            // 11.0 gives floor(2.148) = 2, and y is fixed at layer 0.
            Vector3 local = character.Center - session.Origin;
            _cell = new GridCell(Mathf.FloorToInt(local.x / 5.12f), 0, Mathf.FloorToInt(local.z / 5.12f));
            _actor = session.Network.LocalActor;
            var spec = new PieceSpec(_cell, PieceKind.Floor, 0, BuildMaterial.Wood);
            spec.Grounded = session.TerrainGrounded(spec);
            string rejection;
            if (!session.World.CanPlace(_actor, spec, out rejection) || !session.PlacementClear(spec, _actor)) {
                throw new InvalidOperationException("Choose clear ground for queue fixture: " +
                    rejection + " " + session.PlacementRejection);
            }
            // The snapshot and revision are taken before the request, so any commit shows up as a
            // revision change and Clear can roll back the wood charge too.
            _before = session.World.Snapshot();
            int revision = session.World.Revision;
            _issued = Time.fixedTimeAsDouble;
            if (!session.Request(new BuildCommand { Op = "place", Spec = spec })) {
                throw new InvalidOperationException("Authority request could not be sent");
            }
            // The revision is read straight after Request returns. An unchanged revision proves
            // the placement was queued for physics rather than applied during Update.
            if (session.World.Revision != revision) {
                throw new InvalidOperationException("Command committed immediately instead of awaiting physics");
            }
            return "PASS authority queue admission: request accepted; world/resources unchanged in Update; " +
                "run queueprobe then queueclear";
        }

        internal static string Probe(BuildSession session) {
            if (_before == null) throw new InvalidOperationException("Start queuecheck first");
            var placed = session.World.Pieces.Values.FirstOrDefault(p => p.OwnerId == _actor &&
                p.Spec.Kind == PieceKind.Floor && p.Spec.Cell.Equals(_cell));
            bool later = Time.fixedTimeAsDouble > _issued;
            // Outside creative mode, wood must be exactly 10 below the snapshot, which catches
            // both a missed charge and a double charge.
            bool charged = session.Creative ||
                session.World.Inventories[_actor].Wood == _before.Inventories.First(p => p.OwnerId == _actor).Wood - 10;
            bool hudNotice = session.Notice == "Placed Floor";
            // Rendering counts only when the piece's visual exists and has a mesh collider with a
            // mesh assigned.
            bool rendered = placed != null && session.Visuals.TryGetValue(placed.Id, out var visual) &&
                visual != null && visual.GetComponent<MeshCollider>()?.sharedMesh != null;
            return (later && placed != null && charged && hudNotice && rendered ? "PASS" : "FAIL") +
                " authority queue commit: laterPhysics=" + later + " placed=" + (placed != null) +
                " resourceChargedOnce=" + charged + " legacyHudNotice=" + hudNotice + "; run queueclear";
        }

        /// <summary>
        /// Drops both fixtures without restoring any world state.
        /// </summary>
        internal static void Discard() {
            _before = null;
            LabPlacementFifoCheck.Discard();
        }

        /// <summary>
        /// Passes through to the FIFO fixture when only that one is active, so a single clear
        /// command serves both checks.
        /// </summary>
        internal static string Clear(BuildSession session) {
            if (_before == null && LabPlacementFifoCheck.Active) return LabPlacementFifoCheck.Clear(session);
            if (_before == null) return "No queued-placement fixture to restore";
            // The restored present is simulation time, not elapsed wall-clock time.
            double offset = session.World.Now - _before.Now;
            // Timers on the restored pieces shift by the simulation time that has passed. For
            // example, construction that started at 100 with Now having moved from 120 to 150
            // becomes 130, keeping 20 seconds of progress.
            foreach (var piece in _before.Pieces) {
                if (piece.ConstructionDuration > 0f) piece.ConstructionStartedAt += offset;
                if (piece.IsCollapsePending) piece.CollapseDueTime += offset;
            }
            _before.Now = session.World.Now;
            if (!session.World.ApplySnapshot(_before, out var error)) throw new InvalidOperationException(error);
            // The snapshot is released only after a successful apply. A failed apply throws and
            // keeps the fixture so it can be cleared again.
            _before = null;
            session.Reconcile();
            return "Queue fixture world/resources restored";
        }
    }
}
